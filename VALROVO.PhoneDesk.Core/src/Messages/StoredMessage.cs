using System.Text.Json.Serialization;
using VALROVO.PhoneDesk.Core.Phone;

namespace VALROVO.PhoneDesk.Core.Messages;

/// <summary>One text as kept in messages.json.</summary>
/// <param name="Name">The sender's name when the phone gave one.</param>
public sealed record StoredMessage(
    string Id,
    string Number,
    string? Name,
    string Text,
    MessageDirection Direction,
    DateTimeOffset Timestamp,
    MessageStatus Status)
{
    /// <summary>The conversation this text belongs to.</summary>
    [JsonIgnore]
    public string ConversationKey => PhoneNumber.ConversationKey(Number);
}
