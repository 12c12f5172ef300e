/*
 * Orders version strings that the HUD version grammar has already accepted, and returns a
 * negative, zero or positive value like any comparer: the three-part numeric core is compared
 * first, then whether a suffix exists, then the suffix.
 */
using DORVIDEX.Live.Contracts;
using System.Numerics;

namespace DORVIDEX.Contracts;

/// <summary>Orders semantic HUD release versions with exact integer arithmetic.</summary>
public static class HudVersionOrder
{
    /// <summary>Compares versions already matched by the HUD version grammar.</summary>
    public static int Compare(string left, string right)
    {
        string[] leftParts = left.Split('-', 2), rightParts = right.Split('-', 2);
        string[] leftCore = leftParts[0].Split('.'), rightCore = rightParts[0].Split('.');
        for (int index = 0; index < 3; index++)
        {
            int comparison = BigInteger.Parse(leftCore[index]).CompareTo(BigInteger.Parse(rightCore[index]));
            if (comparison != 0) return comparison;
        }
        // When the cores are equal, a version without a suffix sorts after one that has a suffix,
        // so "1.0.0" is greater than "1.0.0-beta".
        if (leftParts.Length != rightParts.Length) return leftParts.Length == 1 ? 1 : -1;
        if (leftParts.Length == 1) return StringComparer.Ordinal.Compare(left, right);
        bool leftNumeric = BigInteger.TryParse(leftParts[1], out BigInteger leftNumber),
             rightNumeric = BigInteger.TryParse(rightParts[1], out BigInteger rightNumber);
        // The whole text after the first hyphen is treated as one suffix. Numeric suffixes compare
        // by value, so "2" sorts before "10", and a numeric suffix sorts before a non-numeric one.
        return leftNumeric && rightNumeric ? leftNumber.CompareTo(rightNumber) :
            leftNumeric == rightNumeric ? StringComparer.Ordinal.Compare(leftParts[1], rightParts[1]) :
            leftNumeric ? -1 : 1;
    }
}
