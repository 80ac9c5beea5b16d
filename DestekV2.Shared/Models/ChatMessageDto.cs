namespace DestekV2.Shared.Models;

/// <summary>
/// Chat entry for a session; Kind selects whether Text or AudioBase64 carries the content.
/// </summary>
public sealed class ChatMessageDto
{
    public string Id { get; set; } = "";
    public Guid SessionId { get; set; }
    public string From { get; set; } = "viewer";
    public string Kind { get; set; } = "text"; // text / audio
    public string? Text { get; set; } // text mesaj
    public string? AudioBase64 { get; set; } // base64
    public string? SenderName { get; set; } // ör. support ad soyad
    public DateTime Utc { get; set; } = DateTime.UtcNow;
}
