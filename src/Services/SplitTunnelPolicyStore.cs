using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JallaRen.Windows.Models;

namespace JallaRen.Windows.Services;

/// <summary>
/// The last split-tunneling response for one account on one device, kept on disk so the editor
/// and the VPN start can work while the server is out of reach.
/// </summary>
public sealed class SplitTunnelPolicyStore
{
    private readonly string path;

    public SplitTunnelPolicyStore(string accountKey, string deviceId)
    {
        // The file name is a hash, so the account key never appears on disk in plain text.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountKey + "|" + deviceId))).ToLowerInvariant();
        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRen", "split-tunneling", name + ".json");
    }

    public void Save(SplitTunnelResponse response)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(response));
        }
        catch
        {
            // The cache is a convenience; a failed write never blocks a save on the server.
        }
    }

    /// <summary>
    /// Null when nothing was saved or the file cannot be read as a response.
    /// </summary>
    public SplitTunnelResponse? Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<SplitTunnelResponse>(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }
}
