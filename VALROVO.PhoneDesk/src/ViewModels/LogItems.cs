/*
 * Turns call records and stored messages into display rows for the Calls page and conversation
 * bubbles, with Format supplying the shared time, duration and initials strings. CallLogItem
 * computes every value once in its constructor. MessageItem instead reads its StoredMessage on
 * each property access. Brushes are looked up by key in Application.Current.Resources, so those
 * keys must be defined there.
 */
using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace VALROVO.PhoneDesk.ViewModels;

/// <summary>Shared display formatting for list rows.</summary>
public static class Format
{
    public static string When(DateTimeOffset time)
    {
        DateTimeOffset local = time.ToLocalTime();
        DateTime today = DateTime.Today;
        // A time from today shows as a clock time such as "3:05 PM". The day before shows
        // "Yesterday". Other years add the year, and anything else shows day and month.
        if (local.Date == today) return local.ToString("h:mm tt");
        if (local.Date == today.AddDays(-1)) return "Yesterday";
        if (local.Date.Year != today.Year) return local.ToString("d MMM yyyy");
        return local.ToString("d MMM");
    }

    public static string Duration(TimeSpan d)
        => d.TotalHours >= 1 ? d.ToString("h\\:mm\\:ss") : d.ToString("m\\:ss");

    /// <summary>Up-to-two leading initials from a name/label; "#" when there are none.</summary>
    public static string Initials(string text)
    {
        // Only words starting with a letter count, so "+1 555" yields "#". For "Ana Maria Cruz",
        // the first and last words give "AC".
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetter(w[0])).ToArray();
        return words.Length switch
        {
            0 => "#",
            1 => words[0][..1].ToUpperInvariant(),
            _ => (words[0][..1] + words[^1][..1]).ToUpperInvariant(),
        };
    }
}

/// <summary>One row of the Calls page: direction glyph + number/name + time.</summary>
public sealed class CallLogItem
{
    public CallLogItem(CallRecord record, string? name = null)
    {
        Title = name ?? record.Number ?? "Unknown number";
        // Outgoing calls read "Outgoing" whether answered or not, and an unanswered incoming call
        // reads "Missed". A duration is appended only for answered calls, for example "Incoming ·
        // 2:05".
        Detail = (record.Direction == CallDirection.Outgoing ? "Outgoing" : record.Answered ? "Incoming" : "Missed")
            + (record.Answered ? " · " + Format.Duration(record.Duration) : string.Empty);
        When = Format.When(record.StartedAt);
        Glyph = record.Direction == CallDirection.Outgoing ? "\uE717"
            : record.Answered ? "\uE77E"
            : "\uE778";
        // The red brush marks only missed incoming calls.
        GlyphBrush = (Brush)Application.Current.Resources[
            !record.Answered && record.Direction == CallDirection.Incoming ? "CallRedBrush" : "CallGreenBrush"];
        Number = record.Number;
    }

    public string Title { get; }
    public string Detail { get; }
    public string When { get; }
    public string Glyph { get; }
    public Brush GlyphBrush { get; }
    public string? Number { get; }
}

/// <summary>One message bubble in a conversation.</summary>
public sealed class MessageItem
{
    public MessageItem(StoredMessage message)
    {
        Message = message;
    }

    public StoredMessage Message { get; }

    public string Text => Message.Text;

    /// <summary>
    /// Appends a status suffix to the time, for example "Yesterday · Not sent".
    /// </summary>
    public string Meta => Format.When(Message.Timestamp) + Message.Status switch
    {
        MessageStatus.Sending => " · Sending…",
        MessageStatus.Failed => " · Not sent",
        _ => string.Empty,
    };

    public bool IsOutgoing => Message.Direction == MessageDirection.Sent;

    public HorizontalAlignment Align => IsOutgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public Brush Background => (Brush)Application.Current.Resources[IsOutgoing ? "BrandOrangeBrush" : "CardBackgroundFillColorSecondaryBrush"];

    /// <summary>
    /// Outgoing text is a fixed white on the brand brush, with a new brush created on every read.
    /// </summary>
    public Brush Foreground => IsOutgoing
        ? new SolidColorBrush(Microsoft.UI.Colors.White)
        : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
}
