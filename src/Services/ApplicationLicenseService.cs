using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorviTia.Services;

/// <summary>
/// Activates, checks in and deactivates the Paid licence with the maker's licence server. Paid
/// features count as valid only after the server accepted this installation, until the expiry date.
/// </summary>
public sealed class ApplicationLicenseService : IDisposable
{
    private const string DefaultServerUrl = "https://license.galmenix.example/";
    private const string NoActivation = "No license is activated on this device.";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private LicenseCache? _cache;
    /// <summary>
    /// True once this session has asked the server about the cached licence, whether or not it
    /// answered; until then the cache alone validates nothing.
    /// </summary>
    private bool _checked;

    /// <summary>
    /// serverUrl points the service at another licence server than the maker's, such as a local
    /// stand-in.
    /// </summary>
    public ApplicationLicenseService(string dataFolder, string? serverUrl = null)
    {
        _http = new HttpClient { BaseAddress = new Uri(serverUrl ?? DefaultServerUrl), Timeout = TimeSpan.FromSeconds(20) };
        CachePath = Path.Combine(dataFolder, "license.dat");
        InstallationId = LoadInstallationId(Path.Combine(dataFolder, "installation-id.txt"));
        _cache = ReadCache();
    }

    public string CachePath { get; }
    public string InstallationId { get; }
    public string Status { get; private set; } = NoActivation;
    public bool HasStoredActivation => _cache is not null;
    public bool IsPaidValid => _checked && _cache is { Valid: true } cache && cache.Expires > DateTimeOffset.Now;
    public string CustomerEmail => _cache?.Email ?? string.Empty;
    public string Company => _cache?.Company ?? string.Empty;
    public string Plan => _cache?.Plan ?? string.Empty;
    public DateTimeOffset? Expires => _cache?.Expires;
    public DateTimeOffset? LastVerified => _cache?.LastVerified;

    /// <summary>
    /// The constructor has already loaded the cached activation, so that its details show before
    /// this runs; this verifies it with the server.
    /// </summary>
    public Task InitializeAsync() => CheckInAsync();

    public async Task<bool> ActivateAsync(string email, string licenseKey)
    {
        email = email?.Trim() ?? string.Empty;
        if (email.Length == 0)
        {
            Status = "Enter the email address that the license was issued to.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            Status = "Enter the license key.";
            return false;
        }

        // The key is sent once and not kept; later check-ins identify this installation instead.
        LicenseAnswer? answer = await PostAsync("api/activate", new { email, licenseKey = licenseKey.Trim(), installationId = InstallationId });
        if (answer is null)
        {
            Status = "The license server could not be reached. Check the internet connection and try again.";
            return false;
        }
        if (!answer.Accepted)
        {
            Status = "The license server refused the activation: " + answer.Reason;
            return false;
        }

        Accept(email, answer);
        return IsPaidValid;
    }

    public async Task CheckInAsync()
    {
        if (_cache is null)
        {
            Status = NoActivation;
            return;
        }

        LicenseAnswer? answer = await PostAsync("api/checkin", new { email = _cache.Email, installationId = InstallationId });
        _checked = true;
        if (answer is null)
        {
            // Offline, the licence keeps the state the server last gave it, up to its expiry date.
            Status = "The license server could not be reached. " + (IsPaidValid
                ? $"The license stays as last verified on {_cache.LastVerified:d}, valid through {_cache.Expires:d}."
                : "Paid features stay locked until the server verifies the license.");
        }
        else if (answer.Accepted)
        {
            Accept(_cache.Email, answer);
        }
        else
        {
            _cache = _cache with { Valid = false, LastVerified = DateTimeOffset.Now };
            WriteCache(_cache);
            Status = "The license server refused this device: " + answer.Reason;
        }
    }

    public async Task DeactivateAsync()
    {
        if (_cache is null)
        {
            Status = NoActivation;
            return;
        }

        LicenseAnswer? answer = await PostAsync("api/deactivate", new { email = _cache.Email, installationId = InstallationId });
        // The licence leaves this device whatever the server answers.
        if (File.Exists(CachePath)) File.Delete(CachePath);
        _cache = null;
        _checked = false;
        Status = answer is null ? "The license server could not be reached to release this installation. The license was removed from this device."
            : answer.Accepted ? "This device was deactivated and its installation released."
            : "The license server did not release this installation: " + answer.Reason + " The license was removed from this device.";
    }

    public void Dispose() => _http.Dispose();

    private void Accept(string email, LicenseAnswer answer)
    {
        _cache = new LicenseCache(email, answer.Company ?? string.Empty, answer.Plan ?? string.Empty, answer.Expires!.Value, DateTimeOffset.Now, true);
        WriteCache(_cache);
        _checked = true;
        Status = IsPaidValid
            ? $"Paid license verified for {_cache.Company}, {_cache.Plan} plan, valid through {_cache.Expires:d}."
            : $"The license expired on {_cache.Expires:d}.";
    }

    /// <summary>
    /// Returns the server's answer, or null when it could not be reached. Only a success status
    /// with an acceptance that names an expiry date accepts.
    /// </summary>
    private async Task<LicenseAnswer?> PostAsync(string endpoint, object request)
    {
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(endpoint, request, JsonOptions);
            string text = await response.Content.ReadAsStringAsync();
            LicenseAnswer? answer = null;
            try { answer = JsonSerializer.Deserialize<LicenseAnswer>(text, JsonOptions); } catch (JsonException) { }
            return response.IsSuccessStatusCode && answer is { Accepted: true, Expires: not null }
                ? answer
                : new LicenseAnswer(false, answer?.Reason ?? $"it gave no valid answer (status {(int)response.StatusCode}).", null, null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    private static string LoadInstallationId(string path)
    {
        string id = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        if (id.Length > 0) return id;
        id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, id);
        return id;
    }

    private byte[] Entropy => Encoding.UTF8.GetBytes("DorviTia license|" + InstallationId);

    /// <summary>
    /// The cache is encrypted with DPAPI for the current Windows user; one that is missing or
    /// cannot be decrypted counts as no activation.
    /// </summary>
    private LicenseCache? ReadCache()
    {
        if (!File.Exists(CachePath)) return null;
        try
        {
            byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(CachePath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenseCache>(json, JsonOptions);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    private void WriteCache(LicenseCache cache)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(cache, JsonOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllBytes(CachePath, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
    }

    private sealed record LicenseAnswer(bool Accepted, string? Reason, string? Company, string? Plan, DateTimeOffset? Expires);

    private sealed record LicenseCache(string Email, string Company, string Plan, DateTimeOffset Expires, DateTimeOffset LastVerified, bool Valid);
}
