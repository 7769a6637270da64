/*
 * Parses and formats numeric ids as strict, invariant-culture decimal strings.
 */
using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public static class VirtualizorIds
{
    private const int MaxDigits = 9;

    public static bool TryParse(string? text, out int id)
    {
        // Zero parses but is rejected here, so "0" gives false with id 0.
        return TryParseNonNegative(text, out id) && id > 0;
    }

    public static bool TryParseNonNegative(string? text, out int id)
    {
        id = 0;
        // Only 1 to 9 ASCII digits pass, so the largest value is 999,999,999 and int.Parse cannot
        // overflow. Null, empty or signed text returns false with id 0.
        if (string.IsNullOrEmpty(text) || text.Length > MaxDigits || !text.All(char.IsAsciiDigit))
        {
            return false;
        }

        // Rejects leading zeros such as "007" but keeps a lone "0", so each id has one spelling.
        if (text.Length > 1 && text[0] == '0')
        {
            return false;
        }

        id = int.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
        return true;
    }

    public static string Format(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
