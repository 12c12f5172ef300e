/*
 * Parses a LightGBM text model (format v4) into flat per-tree arrays and evaluates it on one
 * feature vector. The constructor collects header key=value pairs and one dictionary per "Tree="
 * block, stopping at "end of trees". It rejects options it cannot evaluate, then checks every
 * index so that Predict's array lookups stay in range. Predict walks each tree from root to leaf
 * and adds the leaf value to the class slot t % ClassCount. It then applies a sigmoid, a softmax
 * or a square depending on the objective.
 */
using System.Globalization;

namespace Ralrolia.Hud;

public sealed class LightGbmForest
{
    private readonly Tree[] trees;
    private readonly string objective;
    private readonly double sigmoid;
    private readonly bool squareRoot;

    public int FeatureCount { get; }
    public int ClassCount { get; }
    /// <summary>
    /// Trees are ordered iteration by iteration, with ClassCount consecutive trees per iteration.
    /// </summary>
    public int Iterations => trees.Length / ClassCount;

    public LightGbmForest(string text)
    {
        var header = new Dictionary<string, string>();
        var treeBlocks = new List<Dictionary<string, string>>();
        var current = header;
        foreach (var line in text.Split('\n'))
        {
            // Anything after the tree section is never parsed.
            if (line.StartsWith("end of trees", StringComparison.Ordinal)) break;
            if (line.Trim() == "average_output")
                throw new InvalidDataException(
                    "Random-forest averaging is not supported.");
            // Splitting at the first '=' keeps any later '=' inside the value. Lines without '='
            // are skipped.
            var pair = line.TrimEnd('\r').Split('=', 2);
            if (pair.Length != 2) continue;
            // A "Tree=" line starts a new block, and the Tree key itself is stored in that block.
            if (pair[0] == "Tree")
            {
                current = new Dictionary<string, string>();
                treeBlocks.Add(current);
            }
            current[pair[0]] = pair[1];
        }

        if (header.GetValueOrDefault("version") != "v4")
            throw new InvalidDataException("Unsupported LightGBM format.");
        ClassCount = int.Parse(header["num_class"],
            CultureInfo.InvariantCulture);
        FeatureCount = int.Parse(header["max_feature_idx"],
            CultureInfo.InvariantCulture) + 1;
        // Only the first word names the objective. Later words carry options such as "sqrt" or
        // "sigmoid:".
        objective = header["objective"].Split(' ')[0];
        switch (objective)
        {
            case "binary" or "multiclass" or "lambdarank" or "regression":
                break;
            default:
                throw new InvalidDataException(
                    "Unsupported model objective: " + objective);
        }
        // A regression trained on square-root targets ("regression sqrt") predicts the root.
        squareRoot = header["objective"].Split(' ').Contains("sqrt");
        if (header.ContainsKey("average_output"))
            throw new InvalidDataException(
                "Random-forest averaging is not supported.");
        // The scale defaults to 1. For example, "binary sigmoid:2" sets it to 2.
        sigmoid = 1;
        foreach (var part in header["objective"].Split(' '))
            if (part.StartsWith("sigmoid:"))
                sigmoid = double.Parse(part[8..],
                    CultureInfo.InvariantCulture);
        trees = treeBlocks.Select(b =>
        {
            if (b.GetValueOrDefault("is_linear", "0") != "0")
                throw new InvalidDataException(
                    "Linear leaves are not supported.");
            // A missing key yields an empty array through Tokens, so a single-leaf tree has no
            // split arrays.
            return new Tree(Ints(b, "split_feature"),
                Doubles(b, "threshold"), Ints(b, "decision_type"),
                Ints(b, "left_child"), Ints(b, "right_child"),
                Doubles(b, "leaf_value"), Ints(b, "cat_boundaries"),
                Tokens(b, "cat_threshold").Select(
                    x => uint.Parse(x, CultureInfo.InvariantCulture)
                ).ToArray());
        }).ToArray();
        if (ClassCount < 1 || trees.Length == 0
            || trees.Length % ClassCount != 0)
            throw new InvalidDataException("Invalid model tree count.");
        foreach (var t in trees)
        {
            var n = t.Feature.Length;
            // A tree with n internal nodes must have n + 1 leaves.
            if (t.Threshold.Length != n || t.Decision.Length != n
                || t.Left.Length != n || t.Right.Length != n
                || t.Leaves.Length != n + 1)
                throw new InvalidDataException(
                    "Invalid model tree dimensions.");
            for (var i = 0; i < n; ++i)
            {
                if (t.Feature[i] < 0 || t.Feature[i] >= FeatureCount)
                    throw new InvalidDataException("Invalid feature index.");
                foreach (var child in new[] { t.Left[i], t.Right[i] })
                {
                    // A non-negative child is an internal node index below n. A negative child is
                    // the bitwise complement of a leaf index, so -1 means leaf 0.
                    if (child >= n || (child < 0 && ~child >= t.Leaves.Length))
                        throw new InvalidDataException("Invalid child.");
                }
                // Decision bit 0 marks a categorical split. Its threshold holds a slot number, and
                // CatBoundaries[slot] to CatBoundaries[slot + 1] is that split's range of 32-bit
                // words in CatThreshold.
                if ((t.Decision[i] & 1) != 0)
                {
                    var slot = (int)t.Threshold[i];
                    if (slot < 0 || slot + 1 >= t.CatBoundaries.Length
                        || t.CatBoundaries[slot] < 0
                        || t.CatBoundaries[slot + 1] < t.CatBoundaries[slot]
                        || t.CatBoundaries[slot + 1] > t.CatThreshold.Length)
                        throw new InvalidDataException(
                            "Invalid categorical split.");
                }
            }
        }
    }

    private static string[] Tokens(Dictionary<string, string> b, string k)
        => b.GetValueOrDefault(k, "").Split(' ',
            StringSplitOptions.RemoveEmptyEntries);

    private static int[] Ints(Dictionary<string, string> b, string k)
        => Tokens(b, k).Select(x => int.Parse(x,
            CultureInfo.InvariantCulture)).ToArray();

    private static double[] Doubles(Dictionary<string, string> b, string k)
        => Tokens(b, k).Select(x => double.Parse(x,
            CultureInfo.InvariantCulture)).ToArray();

    public double[] Predict(ReadOnlySpan<double> features,
        int iterations = -1)
    {
        if (features.Length != FeatureCount)
            throw new ArgumentException("Feature count mismatch.");
        var values = new double[ClassCount];
        // Zero or a negative value uses all trees. Otherwise the first iterations * ClassCount
        // trees are used; for example, 3 classes and 10 iterations use 30 trees.
        var limit = iterations <= 0 ? trees.Length
            : Math.Min(trees.Length, checked(iterations * ClassCount));
        for (var t = 0; t < limit; ++t)
        {
            var tree = trees[t];
            // A tree with no internal nodes starts at -1, which is leaf 0.
            var node = tree.Feature.Length == 0 ? -1 : 0;
            // A root-to-leaf path visits each internal node at most once, so more than n steps
            // means the children form a cycle.
            var guard = tree.Feature.Length + 1;
            while (node >= 0)
            {
                if (--guard < 0)
                    throw new InvalidDataException("Cyclic model tree.");
                var value = features[tree.Feature[node]];
                var d = tree.Decision[node];
                bool left;
                if ((d & 1) != 0)
                {
                    left = false;
                    // NaN, values of -1 or below, and values above int.MaxValue go right.
                    // Otherwise the value is truncated: category 37 reads word 1, bit 5, and goes
                    // left only if that bit is set and word 1 lies within the slot's range.
                    if (double.IsFinite(value) && value > -1
                        && value <= int.MaxValue)
                    {
                        var category = (int)value;
                        var slot = (int)tree.Threshold[node];
                        var word = category / 32;
                        if (word < tree.CatBoundaries[slot + 1]
                            - tree.CatBoundaries[slot])
                            left = (tree.CatThreshold[
                                tree.CatBoundaries[slot] + word]
                                & (1u << (category % 32))) != 0;
                    }
                }
                else
                {
                    // Bits 2 and 3 give the missing-value mode, and bit 1 is the default-left
                    // flag. NaN becomes 0 unless the mode is 2; the default direction is used for
                    // near-zero values in mode 1 or NaN in mode 2, and otherwise the value is
                    // compared with the threshold.
                    int missing = d >> 2 & 3;
                    if (double.IsNaN(value) && missing != 2) value = 0;
                    left = missing == 1 && Math.Abs(value) <= 1e-35
                        || missing == 2 && double.IsNaN(value)
                        ? (d & 2) != 0 : value <= tree.Threshold[node];
                }
                node = left ? tree.Left[node] : tree.Right[node];
            }
            // Complementing the negative node gives the leaf index.
            values[t % ClassCount] += tree.Leaves[~node];
        }
        if (objective == "binary")
            values[0] = 1 / (1 + Math.Exp(-sigmoid * values[0]));
        if (objective == "multiclass") Softmax(values);
        // Square-root regression is undone with a signed square, so -3 becomes -9.
        if (squareRoot) values[0] = Math.Sign(values[0]) * values[0] * values[0];
        return values;
    }

    /// <summary>
    /// Subtracting the maximum makes the largest exponent 0, so Math.Exp cannot overflow. The array
    /// is overwritten in place, so [1, 1] becomes [0.5, 0.5].
    /// </summary>
    internal static void Softmax(double[] values)
    {
        var max = values.Max();
        var sum = 0.0;
        for (var i = 0; i < values.Length; ++i)
            sum += values[i] = Math.Exp(values[i] - max);
        for (var i = 0; i < values.Length; ++i) values[i] /= sum;
    }

    /// <summary>
    /// Parallel arrays indexed by internal node, except Leaves (by leaf index) and the two
    /// categorical arrays.
    /// </summary>
    private sealed record Tree(int[] Feature, double[] Threshold, int[] Decision,
        int[] Left, int[] Right, double[] Leaves, int[] CatBoundaries,
        uint[] CatThreshold);
}
