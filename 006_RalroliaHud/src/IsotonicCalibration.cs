/*
 * Loads a scikit-learn isotonic regression saved by joblib and maps raw scores through its
 * piecewise-linear curve. The constructor runs a small pickle interpreter (Reader) over the whole
 * byte array. Reader builds a Node for each object of an allowed global type, and for
 * array-wrapper nodes it reads the raw float64 data that follows in the stream. The constructor
 * then takes the X_thresholds_ and y_thresholds_ arrays from the root node's state and checks
 * them. Transform interpolates between those points.
 */
using System.Buffers.Binary;
using System.Text;

namespace Ralrolia.Hud;

public sealed class IsotonicCalibration
{
    /// <summary>
    /// Parallel breakpoint arrays. After construction they have the same non-zero length, hold only
    /// finite values, and x is strictly increasing.
    /// </summary>
    private readonly double[] x, y;

    public IsotonicCalibration(byte[] joblib)
    {
        // Read returns whatever is on top of the stack at the stop opcode. Any non-Node result
        // becomes null here and fails the type check.
        var root = new Reader(joblib).Read() as Node;
        if (root?.Type != "sklearn.isotonic.IsotonicRegression")
            throw new InvalidDataException("Expected isotonic calibrator.");
        // A missing key gives null, which fails the pattern just as a non-array node does.
        if (root.State.GetValueOrDefault("X_thresholds_") is not Node xn
            || xn.Array is null)
            throw new InvalidDataException("Missing X thresholds.");
        x = xn.Array;
        if (root.State.GetValueOrDefault("y_thresholds_") is not Node yn
            || yn.Array is null)
            throw new InvalidDataException("Missing y thresholds.");
        y = yn.Array;
        if (x.Length == 0 || x.Length != y.Length
            || x.Any(v => !double.IsFinite(v))
            || y.Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("Invalid calibration values.");
        // Strict ordering lets Array.BinarySearch work on x and keeps every interpolation
        // denominator non-zero.
        for (var i = 1; i < x.Length; ++i)
            if (x[i] <= x[i - 1])
                throw new InvalidDataException("Unsorted thresholds.");
        // Only clipping is accepted because Transform returns the endpoint values for inputs
        // outside the threshold range.
        if (root.State.GetValueOrDefault("out_of_bounds") as string
            != "clip")
            throw new InvalidDataException(
                "Unsupported calibration bounds.");
    }

    /// <summary>
    /// Example with x = [0, 1] and y = [0.2, 0.8]: an input of 0.25 gives 0.2 + 0.25 / 1 * 0.6 =
    /// 0.35, and -3 gives y[0]. The final clamp keeps the output strictly inside (0, 1), so a y of
    /// 1 comes out as 0.999999.
    /// </summary>
    public double Transform(double value)
    {
        if (!double.IsFinite(value))
            throw new ArgumentException(
                "Calibration input must be finite.");
        double result;
        if (value <= x[0]) result = y[0];
        else if (value >= x[^1]) result = y[^1];
        else
        {
            // Here the value lies strictly between x[0] and x[^1], so a miss complements to an
            // index hi between 1 and Length - 1. That keeps lo at zero or above.
            var index = Array.BinarySearch(x, value);
            if (index >= 0) result = y[index];
            else
            {
                var hi = ~index;
                var lo = hi - 1;
                result = y[lo] + (value - x[lo]) / (x[hi] - x[lo])
                    * (y[hi] - y[lo]);
            }
        }
        return Math.Clamp(result, 1e-6, 0.999999);
    }

    /// <summary>
    /// An object built from an allowed global. Args is the constructor tuple, State is filled by
    /// the build opcode, and Array is set only for joblib array wrappers.
    /// </summary>
    private sealed class Node
    {
        public string Type;
        public object[] Args;
        public Dictionary<string, object> State = new();
        public double[]? Array;

        public Node(string type, object[] args)
        {
            Type = type;
            Args = args;
        }
    }

    /// <summary>
    /// A global reference is stored as "module.name" so the allowlist can compare one string.
    /// </summary>
    private sealed record Global(string Name);

    /// <summary>
    /// A stack-machine decoder for the subset of pickle opcodes that such a calibrator file uses.
    /// Values live on stack, and memo holds values that can be fetched again by index.
    /// </summary>
    private sealed class Reader
    {
        private byte[] data;
        private int p;
        private readonly List<object?> stack = new();
        private readonly Dictionary<int, object?> memo = new();
        /// <summary>
        /// A sentinel pushed by '(' so Marked can find it. As a fresh plain object, no decoded
        /// value compares equal to it.
        /// </summary>
        private readonly object mark = new();

        public Reader(byte[] bytes) => data = bytes;

        private byte Byte()
        {
            if (p >= data.Length)
                throw new InvalidDataException(
                    "Truncated calibration.");
            return data[p++];
        }

        private byte[] Take(int n)
        {
            // Comparing against data.Length - p avoids overflow in p + n. Negative lengths from
            // 4-byte length fields are rejected here.
            if (n < 0 || n > data.Length - p)
                throw new InvalidDataException(
                    "Invalid calibration length.");
            var bytes = data.AsSpan(p, n).ToArray();
            p += n;
            return bytes;
        }

        private object? Pop()
        {
            var value = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            return value;
        }

        /// <summary>
        /// Returns the items above the latest mark and removes them together with the mark. For
        /// example, the stack [A, mark, B, C] returns [B, C] and leaves [A].
        /// </summary>
        private object?[] Marked()
        {
            var i = stack.LastIndexOf(mark);
            if (i < 0)
                throw new InvalidDataException(
                    "Missing pickle marker.");
            var result = stack.Skip(i + 1).ToArray();
            stack.RemoveRange(i, stack.Count - i);
            return result;
        }

        public object? Read()
        {
            // The size cap is checked before any opcode is read.
            if (data.Length > 16 * 1_048_576)
                throw new InvalidDataException(
                    "Calibrator too large.");
            // Running out of bytes before a stop opcode falls through to the "Incomplete"
            // exception.
            while (p < data.Length)
            {
                var op = Byte();
                switch (op)
                {
                    case 0x80:
                        // Protocol versions 2 through 5 are accepted.
                        var protocol = Byte();
                        if (protocol is < 2 or > 5)
                            throw new InvalidDataException(
                                "Unsupported pickle protocol.");
                        break;
                    case 0x95:
                        // The 8-byte frame length is skipped. The frame's contents are then read
                        // inline as ordinary opcodes.
                        Take(8);
                        break;
                    case (byte)'.':
                        return Pop();
                    case (byte)'(':
                        stack.Add(mark);
                        break;
                    case (byte)'N':
                        stack.Add(null);
                        break;
                    case 0x88:
                        stack.Add(true);
                        break;
                    case 0x89:
                        stack.Add(false);
                        break;
                    case (byte)'K':
                        // Integer opcodes: 'K' reads one unsigned byte, 'M' an unsigned
                        // little-endian 16-bit value, and 'J' a signed little-endian 32-bit value.
                        stack.Add((int)Byte());
                        break;
                    case (byte)'M':
                        stack.Add((int)BinaryPrimitives.ReadUInt16LittleEndian(
                            Take(2)));
                        break;
                    case (byte)'J':
                        stack.Add(BinaryPrimitives.ReadInt32LittleEndian(
                            Take(4)));
                        break;
                    case (byte)'G':
                        // Pickle stores float opcodes big-endian, unlike the little-endian array
                        // payload decoded in the build step.
                        stack.Add(BinaryPrimitives.ReadDoubleBigEndian(
                            Take(8)));
                        break;
                    case 0x8c:
                        // A one-byte length prefix, so these strings are at most 255 bytes.
                        stack.Add(Encoding.UTF8.GetString(
                            Take(Byte())));
                        break;
                    case (byte)'X':
                        stack.Add(Encoding.UTF8.GetString(Take(
                            BinaryPrimitives.ReadInt32LittleEndian(
                                Take(4)))));
                        break;
                    case (byte)'C':
                        stack.Add(Take(Byte()));
                        break;
                    case (byte)'B':
                        stack.Add(Take(
                            BinaryPrimitives.ReadInt32LittleEndian(
                                Take(4))));
                        break;
                    case (byte)'}':
                        stack.Add(new Dictionary<string, object?>());
                        break;
                    case (byte)']':
                        stack.Add(new List<object?>());
                        break;
                    case (byte)')':
                        // Tuples are represented as object?[] throughout, which is the type that
                        // the reduce and array-wrapper code cast to.
                        stack.Add(Array.Empty<object?>());
                        break;
                    case (byte)'t':
                        stack.Add(Marked());
                        break;
                    case 0x85:
                        // The one-, two- and three-item tuple opcodes pop in reverse order and
                        // rebuild the tuple in its original order.
                        stack.Add(new[] { Pop() });
                        break;
                    case 0x86:
                    {
                        var last = Pop();
                        var first = Pop();
                        stack.Add(new[] { first, last });
                        break;
                    }
                    case 0x87:
                    {
                        var three = Pop();
                        var two = Pop();
                        var one = Pop();
                        stack.Add(new[] { one, two, three });
                        break;
                    }
                    case (byte)'h':
                        stack.Add(memo[Byte()]);
                        break;
                    case (byte)'j':
                        stack.Add(memo[
                            BinaryPrimitives.ReadInt32LittleEndian(
                                Take(4))]);
                        break;
                    case 0x94:
                        // This memoize form stores the top value under the next index, equal to
                        // the memo's current count.
                        memo[memo.Count] = stack[^1];
                        break;
                    case (byte)'q':
                        memo[Byte()] = stack[^1];
                        break;
                    case (byte)'r':
                        memo[BinaryPrimitives.ReadInt32LittleEndian(
                            Take(4))] = stack[^1];
                        break;
                    case 0x93:
                        // The module is pushed before the name, so the name is popped first.
                        var name = (string)Pop()!;
                        var module = (string)Pop()!;
                        stack.Add(new Global(module + "." + name));
                        break;
                    case (byte)'R':
                    case 0x81:
                    {
                        // Both reduce and new-object opcodes pop the argument tuple, then the
                        // global. Names outside the five listed throw, so no other type ever
                        // becomes a Node.
                        var args = (object?[])Pop()!;
                        var global = (Global)Pop()!;
                        if (global.Name is not
                            ("sklearn.isotonic.IsotonicRegression"
                            or "joblib.numpy_pickle.NumpyArrayWrapper"
                            or "numpy.dtype" or "numpy._core.multiarray.scalar"
                            or "numpy.core.multiarray.scalar"))
                            throw new InvalidDataException(
                                "Unsupported calibration type: "
                                + global.Name);
                        stack.Add(new Node(global.Name, args));
                        break;
                    }
                    case (byte)'u':
                    {
                        // Items above the mark alternate key, value, key, value. They are written
                        // into the dictionary that sits just below the mark.
                        var t = Marked();
                        var d = (Dictionary<string, object?>)stack[^1]!;
                        for (var i = 0; i < t.Length; i += 2)
                            d[(string)t[i]!] = t[i + 1];
                        break;
                    }
                    case (byte)'s':
                    {
                        var v = Pop();
                        var k = (string)Pop()!;
                        ((Dictionary<string, object?>)stack[^1]!)[k] = v;
                        break;
                    }
                    case (byte)'e':
                    {
                        var t = Marked();
                        ((List<object?>)stack[^1]!).AddRange(t);
                        break;
                    }
                    case (byte)'a':
                    {
                        var v = Pop();
                        ((List<object?>)stack[^1]!).Add(v);
                        break;
                    }
                    case (byte)'b':
                    {
                        // Build pops the state and applies it to the Node underneath. A
                        // numpy.dtype may carry a non-dictionary state, which is ignored.
                        var state = Pop();
                        var node = (Node)stack[^1]!;
                        if (state is Dictionary<string, object?> d)
                            node.State = d;
                        else if (node.Type != "numpy.dtype")
                            throw new InvalidDataException(
                                "Unknown calibration state.");
                        if (node.Type == "joblib.numpy_pickle.NumpyArrayWrapper")
                        {
                            var shape = (object?[])node.State["shape"]!;
                            var dtype = (Node)node.State["dtype"]!;
                            // Only one-dimensional arrays whose dtype's first argument is "f8"
                            // (8-byte floats) are read.
                            if (shape.Length != 1
                                || dtype.Args[0] as string != "f8")
                                throw new InvalidDataException(
                                    "Unsupported calibration array.");
                            var n = (int)shape[0]!;
                            // When the alignment key is present, one byte gives the number of
                            // padding bytes to skip before the data.
                            if (node.State.GetValueOrDefault(
                                "numpy_array_alignment_bytes") != null)
                                Take(Byte());
                            // The checked multiply makes a huge element count throw instead of
                            // wrapping. For example, n = 3 reads 24 bytes, decoded as three
                            // little-endian doubles.
                            var bytes = Take(checked(n * 8));
                            node.Array = new double[n];
                            for (var i = 0; i < n; ++i)
                                node.Array[i] = BinaryPrimitives
                                    .ReadDoubleLittleEndian(
                                        bytes.AsSpan(i * 8, 8));
                        }
                        break;
                    }
                    default:
                        throw new InvalidDataException(
                            $"Unsupported calibration opcode 0x{op:X2}.");
                }
            }
            throw new InvalidDataException("Incomplete calibration.");
        }
    }
}
