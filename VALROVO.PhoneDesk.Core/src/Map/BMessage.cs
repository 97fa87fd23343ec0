/*
 * Builds and reads the bMessage text envelope used for MAP messages. BuildSms writes a fixed
 * outbox SMS envelope with one recipient vCard, and states the body's UTF-8 byte length before the
 * body. Parse reads the lines once using a few flags. A vCard before BEGIN:BENV gives the
 * originator, the first vCard after it gives the recipient, and the lines between BEGIN:MSG and
 * END:MSG give the text.
 */
using System.Text;

namespace VALROVO.PhoneDesk.Core.Map;

/// <summary>A parsed MAP push message (bMessage). Only the fields PhoneDesk cares about.</summary>
/// <param name="Type">The message type tag, e.g. SMS_GSM.</param>
public sealed record BMessage(string Type, string? OriginatorNumber, string? OriginatorName,
    string? RecipientNumber, string Text)
{
    public const string FolderOutbox = "telecom/msg/outbox";

    /// <summary>
    /// Build a bMessage envelope for an outgoing SMS. The LENGTH field carries the UTF-8 byte
    /// count of the BEGIN:MSG ... END:MSG block.
    /// </summary>
    public static string BuildSms(string recipient, string text)
    {
        // bMessage carries CRLF line ends inside the BBODY, so normalise to CRLF.
        var body = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        var msg = "BEGIN:MSG\r\n" + body + "\r\nEND:MSG\r\n";
        // The count is taken on the exact block appended below, so the two must stay identical;
        // for text "hi" the block is 24 bytes, and non-ASCII characters add more than one byte
        // each.
        var length = Encoding.UTF8.GetByteCount(msg);

        var sb = new StringBuilder();
        sb.Append("BEGIN:BMSG\r\n");
        sb.Append("VERSION:1.0\r\n");
        sb.Append("STATUS:READ\r\n");
        sb.Append("TYPE:SMS_GSM\r\n");
        sb.Append("FOLDER:").Append(FolderOutbox).Append("\r\n");
        sb.Append("BEGIN:BENV\r\n");
        sb.Append("BEGIN:VCARD\r\n");
        sb.Append("VERSION:2.1\r\n");
        sb.Append("N:\r\n");
        sb.Append("TEL:").Append(recipient).Append("\r\n");
        sb.Append("END:VCARD\r\n");
        sb.Append("BEGIN:BBODY\r\n");
        sb.Append("CHARSET:UTF-8\r\n");
        sb.Append("LENGTH:").Append(length).Append("\r\n");
        sb.Append(msg);
        sb.Append("END:BBODY\r\n");
        sb.Append("END:BENV\r\n");
        sb.Append("END:BMSG\r\n");
        return sb.ToString();
    }

    /// <summary>Parse a bMessage; tolerant of missing fields (returns what it can).</summary>
    public static BMessage Parse(string raw)
    {
        // Marker lines are matched exactly and case-sensitively, so a trailing space or a
        // lowercase BEGIN:MSG is not recognised; only the TYPE, TEL, FN and N prefixes ignore
        // case.
        var lines = raw.Replace("\r\n", "\n").Split('\n');
        string type = "SMS_GSM";
        string? orig = null, origName = null, recipient = null;
        // This is only ever incremented, so every vCard after the first BEGIN:BENV is a recipient
        // candidate.
        int envDepth = 0;
        bool inVcard = false;
        string? curTel = null, curFn = null;
        var body = new StringBuilder();
        bool inMsg = false;
        foreach (var line in lines)
        {
            if (inMsg)
            {
                if (line == "END:MSG") inMsg = false; else
                {
                    // Body lines are joined with LF, so the CRLF written by BuildSms comes back as
                    // LF; blank lines before any text add nothing.
                    if (body.Length > 0) body.Append('\n');
                    body.Append(line);
                }
                continue;
            }
            if (line.StartsWith("TYPE:", StringComparison.OrdinalIgnoreCase) && !inVcard) type = line[5..].Trim();
            else if (line == "BEGIN:BENV") envDepth++;
            else if (line == "BEGIN:VCARD") { inVcard = true; curTel = null; curFn = null; }
            else if (line == "END:VCARD")
            {
                inVcard = false;
                if (envDepth == 0) { orig = curTel; origName = curFn; }
                else if (recipient == null) recipient = curTel;
            }
            else if (inVcard && line.StartsWith("TEL", StringComparison.OrdinalIgnoreCase) && line.Contains(':'))
                curTel = line[(line.IndexOf(':') + 1)..].Trim();
            else if (inVcard && (line.StartsWith("FN", StringComparison.OrdinalIgnoreCase) || line.StartsWith("N:", StringComparison.OrdinalIgnoreCase)) && line.Contains(':'))
            {
                var v = line[(line.IndexOf(':') + 1)..].Replace(';', ' ').Trim();
                // FN always replaces the name, while N fills it only when none is held yet;
                // "N:Doe;Jane" becomes "Doe Jane".
                if (v.Length > 0 && (curFn == null || line.StartsWith("FN", StringComparison.OrdinalIgnoreCase))) curFn = v;
            }
            else if (line == "BEGIN:MSG") inMsg = true;
        }
        return new BMessage(type, NullIfEmpty(orig), NullIfEmpty(origName), NullIfEmpty(recipient), body.ToString());
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
