// Stand-in for the maker's licence server, which is not rebuilt: it refuses every activation,
// check-in and deactivation with a reason, on 127.0.0.1. Not part of the program.
using System.Net;

namespace DorviTia.Stubs;

public sealed class LicenseServerStandIn : LoopbackHttpServer
{
    public const string Reason = "This stand-in licence server accepts no licence.";

    protected override (int Status, string Json) Respond(HttpListenerRequest request)
        => (403, $$"""{"accepted":false,"reason":"{{Reason}}"}""");
}
