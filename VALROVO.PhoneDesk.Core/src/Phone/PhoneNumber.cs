using System.Text;

namespace VALROVO.PhoneDesk.Core.Phone;

/// <summary>Phone numbers as typed, dialled and grouped into conversations.</summary>
public static class PhoneNumber
{
    /// <summary>Keeps digits, <c>*</c>, <c>#</c> and a leading <c>+</c>: "+1 (555) 010-2000" gives "+15550102000".</summary>
    public static string ForDial(string? number)
    {
        var sb = new StringBuilder();
        foreach (var c in number ?? string.Empty)
        {
            if (char.IsAsciiDigit(c) || c is '*' or '#' || (c == '+' && sb.Length == 0)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The last 10 digits, so a number with or without its country code lands in one conversation;
    /// a sender with no digits (a name such as "Bank") keys on its lower-cased text.
    /// </summary>
    public static string ConversationKey(string? number)
    {
        var digits = new string(ForDial(number).Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) return (number ?? string.Empty).Trim().ToLowerInvariant();
        return digits.Length > 10 ? digits[^10..] : digits;
    }

    public static bool SameNumber(string? a, string? b) => ConversationKey(a) == ConversationKey(b);
}
