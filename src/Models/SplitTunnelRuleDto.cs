/*
 * Describes one split-tunneling rule in its snake_case JSON form; a property missing from the JSON
 * leaves an empty string rather than null.
 */
using System.Text.Json.Serialization;

namespace JallaRen.Windows.Models;

public sealed class SplitTunnelRuleDto
{
    /// <summary>
    /// "domain", "ip" or "cidr".
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;

    [JsonPropertyName("include_subdomains")]
    public bool IncludeSubdomains { get; set; }
}
