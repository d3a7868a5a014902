using System.Text.Json.Serialization;

namespace JallaRen.Windows.Models;

public sealed class SplitTunnelPolicyDto
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// "bypass_vpn" sends the listed addresses around the tunnel; "only_vpn" tunnels only them.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "bypass_vpn";

    /// <summary>
    /// The server refuses a save whose revision is not the one it keeps.
    /// </summary>
    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("locked")]
    public bool Locked { get; set; }

    [JsonPropertyName("rules_redacted")]
    public bool RulesRedacted { get; set; }

    [JsonPropertyName("rules")]
    public List<SplitTunnelRuleDto> Rules { get; set; } = new();
}
