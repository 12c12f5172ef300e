/*
 * Checks that IsotonicCalibration, built from a joblib table of score thresholds and calibrated
 * values, interpolates linearly between them and rejects malformed tables.
 */
using Ralrolia.Hud;
using Xunit;
using static Bundles;

namespace Dorvidex.Tests.Ralrolia;

public class IsotonicCalibrationTests
{
    /// <summary>
    /// With thresholds 0.2, 0.6, 0.9 mapped to 0, 0.5, 1, a score of 0.4 lies halfway and gives
    /// 0.25. Scores outside the range clip to 0.000001 or 0.999999, never to exactly 0 or 1.
    /// </summary>
    [Theory]
    [InlineData(0.1, 0.000001)]
    [InlineData(0.4, 0.25)]
    [InlineData(0.6, 0.5)]
    [InlineData(0.75, 0.75)]
    [InlineData(0.95, 0.999999)]
    public void InterpolatesBetweenThresholdsAndClipsOutside(double score, double expected) =>
        Assert.Equal(expected, new IsotonicCalibration(Joblib([0.2, 0.6, 0.9], [0, 0.5, 1])).Transform(score), 12);

    /// <summary>
    /// Each table breaks one rule: a foreign module, descending thresholds, fewer values than
    /// thresholds, or NaN bounds.
    /// </summary>
    public static TheoryData<byte[]> Malformed => new()
    {
        Joblib([0.2, 0.6], [0, 1], module: "os"),
        Joblib([0.6, 0.2], [0, 1]),
        Joblib([0.2, 0.6], [0]),
        Joblib([0.2, 0.6], [0, 1], bounds: "nan"),
    };

    [Theory]
    [MemberData(nameof(Malformed))]
    public void RejectsForeignTypesAndInvalidTables(byte[] joblib) =>
        Assert.Throws<InvalidDataException>(() => new IsotonicCalibration(joblib));
}
