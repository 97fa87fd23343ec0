using System.Diagnostics.CodeAnalysis;

namespace VALROVO.PhoneDesk.Core.Phone;

/// <summary>
/// A click-to-call or click-to-text link: <c>tel:</c>, <c>callto:</c>, <c>sms:</c>, and
/// <c>mhsphone://call|sms?number=…</c> or the same with <c>valrovo-phone://</c>.
/// </summary>
/// <param name="Reference">The <c>ref=</c> value a web page passed along, for the log.</param>
/// <param name="Source">The <c>source=</c> value, for the log.</param>
public sealed record PhoneLink(PhoneLinkAction Action, string Number, string? Body = null, string? Reference = null, string? Source = null)
{
    private static readonly string[] Schemes = ["tel:", "callto:", "sms:", "mhsphone:", "valrovo-phone:"];

    /// <summary>
    /// Finds a link in <paramref name="raw"/>, which may be a whole command line (the quoted
    /// executable, then the quoted link). False when there is none or its number has nothing to dial.
    /// </summary>
    public static bool TryParse(string? raw, [MaybeNullWhen(false)] out PhoneLink link)
    {
        link = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // The link starts at a scheme that opens the text, a quoted argument or a word.
        var start = Schemes
            .Select(s => Enumerable.Range(0, raw.Length)
                .FirstOrDefault(i => raw.AsSpan(i).StartsWith(s, StringComparison.OrdinalIgnoreCase)
                    && (i == 0 || raw[i - 1] == '"' || char.IsWhiteSpace(raw[i - 1])), -1))
            .Where(i => i >= 0)
            .DefaultIfEmpty(-1)
            .Min();
        if (start < 0) return false;
        var quoted = start > 0 && raw[start - 1] == '"';
        var end = quoted ? raw.IndexOf('"', start) : raw.IndexOfAny([' ', '\t'], start);
        var text = raw[start..(end < 0 ? raw.Length : end)];

        var colon = text.IndexOf(':');
        var scheme = text[..colon].ToLowerInvariant();
        var rest = text[(colon + 1)..].TrimStart('/');
        var question = rest.IndexOf('?');
        var path = question < 0 ? rest : rest[..question];
        var query = Query(question < 0 ? string.Empty : rest[(question + 1)..]);

        link = scheme switch
        {
            "tel" or "callto" => new PhoneLink(PhoneLinkAction.Call, Decode(path)),
            "sms" => new PhoneLink(PhoneLinkAction.Sms, Decode(path), query.GetValueOrDefault("body")),
            _ => new PhoneLink(
                path.TrimEnd('/').Equals("sms", StringComparison.OrdinalIgnoreCase) ? PhoneLinkAction.Sms : PhoneLinkAction.Call,
                query.GetValueOrDefault("number") ?? string.Empty,
                query.GetValueOrDefault("body"),
                query.GetValueOrDefault("ref"),
                query.GetValueOrDefault("source")),
        };
        if (PhoneNumber.ForDial(link.Number).Length > 0) return true;
        link = null;
        return false;
    }

    private static Dictionary<string, string> Query(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0) values[Decode(pair[..eq])] = Decode(pair[(eq + 1)..]);
        }
        return values;
    }

    // Percent-decoding only: a '+' in a number stays a plus.
    private static string Decode(string value) => Uri.UnescapeDataString(value);
}
