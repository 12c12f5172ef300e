/*
 * Compares version strings shaped major.minor.patch with an optional hyphen suffix, using
 * BigInteger so large numbers never overflow. Comparer wraps Compare, so sorting and MaxBy share
 * one order.
 */
using System.Numerics;

namespace DORVIDEX.Contracts;

/// <summary>Orders semantic HUD release versions with exact integer arithmetic.</summary>
public static class HudVersionOrder
{
    /// <summary>The same order for sorting and MaxBy.</summary>
    public static IComparer<string> Comparer { get; } = Comparer<string>.Create(Compare);

    /// <summary>Compares versions already matched by the HUD version grammar.</summary>
    public static int Compare(string left, string right)
    {
        // Only the first hyphen splits, so 1.2.3-rc-1 keeps rc-1 as one suffix.
        var leftPrerelease = left.Split('-', 2);
        var rightPrerelease = right.Split('-', 2);
        var leftParts = leftPrerelease[0].Split('.');
        var rightParts = rightPrerelease[0].Split('.');

        // Exactly three core parts are read: extra parts are ignored, and fewer would throw.
        for (var index = 0; index < 3; index++)
        {
            var comparison = BigInteger.Parse(leftParts[index]).CompareTo(BigInteger.Parse(rightParts[index]));
            if (comparison != 0) return comparison;
        }

        // A release outranks its prerelease, so 1.0.0 sorts after 1.0.0-rc.
        if (leftPrerelease.Length != rightPrerelease.Length) return leftPrerelease.Length == 1 ? 1 : -1;
        // Equal numeric cores such as 1.2.3 and 01.2.3 are still told apart by ordinal text.
        if (leftPrerelease.Length == 1) return StringComparer.Ordinal.Compare(left, right);

        var leftNumeric = BigInteger.TryParse(leftPrerelease[1], out var leftIdentifier);
        var rightNumeric = BigInteger.TryParse(rightPrerelease[1], out var rightIdentifier);

        if (leftNumeric && rightNumeric) return leftIdentifier.CompareTo(rightIdentifier);
        // Numeric suffixes compare by value (2 before 10) and sort before text suffixes (9 before
        // rc).
        if (leftNumeric != rightNumeric) return leftNumeric ? -1 : 1;
        return StringComparer.Ordinal.Compare(leftPrerelease[1], rightPrerelease[1]);
    }
}
