/*
 * Checks a hostname. The whole name is limited to 253 characters, and it is split on dots into
 * labels of 1 to 63 characters each.
 */
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public static class VirtualizorNames
{
    public const int MaxLength = 253;
    public const int MaxLabelLength = 63;

    private const char LabelSeparator = '.';
    private const char Hyphen = '-';

    public static bool IsValid(string? name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > MaxLength)
        {
            return false;
        }

        // Split keeps empty pieces, so a leading, trailing or doubled dot yields an empty label,
        // and the name fails.
        return name.Split(LabelSeparator).All(IsValidLabel);
    }

    private static bool IsValidLabel(string label)
    {
        if (label.Length > MaxLabelLength || label.Length == 0)
        {
            return false;
        }

        if (label[0] == Hyphen || label[^1] == Hyphen)
        {
            return false;
        }

        // Only lowercase ASCII letters, digits and inner hyphens pass, so "Web-1" fails on its
        // capital letter.
        return label.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or Hyphen);
    }
}
