using System.Text.Json.Serialization;

namespace JallaRen.Windows.Models;

/// <summary>
/// What a sign-in returns: the bearer token for later calls and the account's plan.
/// </summary>
public sealed class AccountSession
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("premium")]
    public bool Premium { get; set; }

    [JsonPropertyName("plan_title")]
    public string PlanTitle { get; set; } = string.Empty;
}
