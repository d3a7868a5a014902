using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using JallaRen.Windows.Models;

namespace JallaRen.Windows.Services;

/// <summary>
/// The backend's Windows API: sign-in and the split-tunneling policy of one device.
/// </summary>
public sealed class JalvizoApiClient
{
    private readonly HttpClient http;

    public JalvizoApiClient(string baseUrl)
    {
        // The trailing slash keeps a path in the base address when relative paths are joined.
        http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<AccountSession> SignInAsync(string accountKey, string deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/windows/sign-in")
        {
            Content = JsonContent.Create(new { account_key = accountKey, device_id = deviceId })
        };
        return await SendAsync<AccountSession>(request);
    }

    public async Task<SplitTunnelResponse> GetSplitTunnelingAsync(string token, string deviceId)
    {
        using var request = SplitTunnelingRequest(HttpMethod.Get, token, deviceId);
        return await SendAsync<SplitTunnelResponse>(request);
    }

    /// <summary>
    /// Returns what the server kept, which may differ from what was sent.
    /// </summary>
    public async Task<SplitTunnelResponse> SaveSplitTunnelingAsync(string token, string deviceId, SplitTunnelPolicyDto policy)
    {
        using var request = SplitTunnelingRequest(HttpMethod.Put, token, deviceId);
        request.Content = JsonContent.Create(policy);
        return await SendAsync<SplitTunnelResponse>(request);
    }

    private static HttpRequestMessage SplitTunnelingRequest(HttpMethod method, string token, string deviceId)
    {
        var request = new HttpRequestMessage(method, "api/windows/split-tunneling?device_id=" + Uri.EscapeDataString(deviceId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// A non-success status throws InvalidOperationException with the body's "error" text, or
    /// "HTTP 503" and the like when the body has none.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage request)
    {
        using var reply = await http.SendAsync(request);
        var body = await reply.Content.ReadAsStringAsync();
        if (!reply.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(body) ?? "HTTP " + (int)reply.StatusCode);
        return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidOperationException("HTTP " + (int)reply.StatusCode);
    }

    private static string? ReadError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("error", out var error) &&
                   error.ValueKind == JsonValueKind.String &&
                   !string.IsNullOrWhiteSpace(error.GetString())
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
