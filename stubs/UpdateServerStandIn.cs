// Stand-in for the maker's update server, which cannot be reached from here: serves the release
// manifest file it is given, at any path, on 127.0.0.1. Not part of the program.
using System.Net;

namespace DorviTia.Stubs;

public sealed class UpdateServerStandIn(string manifestPath) : LoopbackHttpServer
{
    protected override (int Status, string Json) Respond(HttpListenerRequest request)
        => File.Exists(manifestPath) ? (200, File.ReadAllText(manifestPath)) : (404, "{}");
}
