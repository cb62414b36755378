using System.Text.Json.Serialization;

namespace GestionHeuresConduite.ViewModels;

/// <summary>
/// Modèle pour afficher le résultat de création du ticket Discord
/// Correspond au format envoyé par le webhook Appwrite
/// </summary>
public class SupportTicketResult
{
    /// <summary>
    /// Each attribute must match the sender's JSON key exactly, including its camel case, or the
    /// property silently keeps its default value.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("channelId")]
    public string? ChannelId { get; set; }

    [JsonPropertyName("channelName")]
    public string? ChannelName { get; set; }

    [JsonPropertyName("userId")]
    public string? UserId { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}
