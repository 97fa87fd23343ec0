using System.Globalization;
using System.Xml.Linq;

namespace VALROVO.PhoneDesk.Core.Map;

/// <summary>
/// One row of a MAP message listing (<c>x-bt/MAP-msg-listing</c>). The phone returns an
/// attribute-only snapshot; the message <em>body</em> is deliberately not parsed here (it is
/// retrieved separately and parsed with <see cref="BMessage"/>).
/// </summary>
public sealed record MapMessageEntry(
    string Handle,
    string Folder,
    DateTimeOffset Timestamp,
    string? SenderAddress,
    string? SenderName,
    string? RecipientAddress,
    string? RecipientName,
    string? Subject,
    string Type,
    bool Read)
{
    /// <summary>
    /// Parse a listing body. Anything before the first '<' and trailing NULs are dropped
    /// before the XML parse.
    /// </summary>
    public static IReadOnlyList<MapMessageEntry> ParseListing(string xml, string folder)
    {
        // Tolerate stray leading bytes before the opening '<'.
        var start = xml.IndexOf('<');
        if (start < 0)
        {
            // No '<' at all means there is no listing, so this returns empty instead of throwing.
            return Array.Empty<MapMessageEntry>();
        }
        // Malformed XML after the first '<' still makes XDocument.Parse throw.
        var doc = XDocument.Parse(xml[start..].TrimEnd('\0'));
        // Elements match on local name, so msg is found under any namespace or nesting. Rows
        // without a handle are dropped, and only read="yes" in any case counts as read.
        return doc.Descendants()
            .Where(e => e.Name.LocalName == "msg")
            .Select(e => new MapMessageEntry(
                Handle: (string?)e.Attribute("handle") ?? string.Empty,
                Folder: folder,
                Timestamp: ParseDate((string?)e.Attribute("datetime")),
                SenderAddress: Attr(e, "sender_addressing"),
                SenderName: Attr(e, "sender_name"),
                RecipientAddress: Attr(e, "recipient_addressing"),
                RecipientName: Attr(e, "recipient_name"),
                Subject: Attr(e, "subject"),
                Type: Attr(e, "type") ?? "SMS_GSM",
                Read: string.Equals(Attr(e, "read"), "yes", StringComparison.OrdinalIgnoreCase)))
            .Where(m => m.Handle.Length > 0)
            .ToList();
    }

    /// <summary>
    /// MAP dates are <c>yyyyMMdd'T'HHmmss</c>, optionally followed by a four-digit numeric
    /// offset (<c>+hhmm</c>). Without a recognised offset the time is taken as local.
    /// Falls back to <see cref="DateTimeOffset.Now"/> rather than throwing.
    /// </summary>
    internal static DateTimeOffset ParseDate(string? value)
    {
        // A missing or blank date becomes the current time, so the row still parses.
        if (string.IsNullOrWhiteSpace(value)) return DateTimeOffset.Now;
        // yyyyMMdd'T'HHmmsszzz (e.g. 20240315T120000+0200)
        if (value.Length >= 20 && DateTimeOffset.TryParseExact(value[..20],
                "yyyyMMdd'T'HHmmsszzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto))
        {
            // Exactly 20 chars are read, e.g. 20240315T120000+0200, and anything after them is
            // ignored.
            return dto;
        }
        // Offset without a colon, e.g. +0200, rewritten as +02:00.
        if (value.Length >= 20 && value[15] is '+' or '-' &&
            DateTimeOffset.TryParseExact(value[..18] + ":" + value.Substring(18, 2),
                "yyyyMMdd'T'HHmmsszzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto2))
        {
            // Example: 20240315T120000+0200 is retried as 20240315T120000+02:00.
            return dto2;
        }
        if (value.Length >= 15 && DateTime.TryParseExact(value[..15],
                "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
        {
            // Only the first 15 chars are used and the time is taken as local, so an offset that
            // failed to parse is dropped.
            return new DateTimeOffset(dt);
        }
        return DateTimeOffset.Now;
    }

    /// <summary>
    /// Missing, empty or whitespace-only attributes all read as null.
    /// </summary>
    private static string? Attr(XElement e, string name)
        => (string?)e.Attribute(name) is { } v && !string.IsNullOrWhiteSpace(v) ? v : null;
}
