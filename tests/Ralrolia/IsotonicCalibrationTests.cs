using System.Text;
using Ralrolia.Hud;
using Xunit;

namespace Dorvidex.Tests.Ralrolia;

public class IsotonicCalibrationTests
{
    // Writes the pickle joblib produces for a fitted IsotonicRegression: float64 threshold arrays
    // as NumpyArrayWrapper objects followed by their raw bytes.
    static byte[] Joblib(double[] x, double[] y, string bounds = "clip", string module = "sklearn.isotonic")
    {
        var b = new List<byte> { 0x80, 4 };
        void Str(string s) { b.Add(0x8c); b.Add((byte)s.Length); b.AddRange(Encoding.UTF8.GetBytes(s)); }
        void New(string m, string n) { Str(m); Str(n); b.Add(0x93); b.Add((byte)')'); b.Add(0x81); }
        void Array(double[] v)
        {
            New("joblib.numpy_pickle", "NumpyArrayWrapper");
            b.AddRange("}("u8.ToArray());
            Str("shape"); b.Add((byte)'K'); b.Add((byte)v.Length); b.Add(0x85);
            Str("dtype"); Str("numpy"); Str("dtype"); b.Add(0x93); Str("f8"); b.Add(0x85); b.Add((byte)'R');
            b.AddRange("ub"u8.ToArray());
            foreach (var d in v) b.AddRange(BitConverter.GetBytes(d));
        }
        New(module, "IsotonicRegression");
        b.AddRange("}("u8.ToArray());
        Str("X_thresholds_"); Array(x);
        Str("y_thresholds_"); Array(y);
        Str("out_of_bounds"); Str(bounds);
        b.AddRange("ub."u8.ToArray());
        return [.. b];
    }

    [Theory]
    [InlineData(0.1, 0.000001)]
    [InlineData(0.4, 0.25)]
    [InlineData(0.6, 0.5)]
    [InlineData(0.75, 0.75)]
    [InlineData(0.95, 0.999999)]
    public void InterpolatesBetweenThresholdsAndClipsOutside(double score, double expected) =>
        Assert.Equal(expected, new IsotonicCalibration(Joblib([0.2, 0.6, 0.9], [0, 0.5, 1])).Transform(score), 12);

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
