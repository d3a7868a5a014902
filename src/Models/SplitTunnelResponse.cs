using System.Text.Json.Serialization;

namespace JallaRen.Windows.Models;

/// <summary>
/// The backend's answer for split tunneling on one device: what the account may see and change,
/// and the policy itself.
/// </summary>
public sealed class SplitTunnelResponse
{
    [JsonPropertyName("available")]
    public bool Available { get; set; }

    [JsonPropertyName("system_default")]
    public bool SystemDefault { get; set; }

    [JsonPropertyName("editable")]
    public bool Editable { get; set; }

    [JsonPropertyName("rules_visible")]
    public bool RulesVisible { get; set; }

    [JsonPropertyName("premium_entitled")]
    public bool PremiumEntitled { get; set; }

    [JsonPropertyName("max_rules")]
    public int MaxRules { get; set; }

    [JsonPropertyName("policy")]
    public SplitTunnelPolicyDto Policy { get; set; } = new();
}
