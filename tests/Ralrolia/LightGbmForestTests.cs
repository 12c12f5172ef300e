/*
 * Parses LightGBM text models and checks prediction end to end. Each tree is walked from the
 * feature values to a leaf, the leaf values are summed per class, and the sum goes through sigmoid
 * or softmax. Models with an unsupported version or objective, or with inconsistent trees, must be
 * refused at construction.
 */
using Ralrolia.Hud;
using Xunit;

namespace Dorvidex.Tests.Ralrolia;

public class LightGbmForestTests
{
    // Tree 0: feature 0 <= 0.5 goes to leaf 0.1; otherwise a categorical split on feature 1 whose
    // bitset 10 (bits 1 and 3) sends categories 1 and 3 to leaf 0.2, others to leaf 0.3.
    // Tree 1 is a single leaf of 1.0 from the second iteration.
    const string Binary = """
        tree
        version=v4
        num_class=1
        max_feature_idx=1
        objective=binary sigmoid:1

        Tree=0
        num_leaves=3
        split_feature=0 1
        threshold=0.5 0
        decision_type=2 1
        left_child=-1 -2
        right_child=1 -3
        leaf_value=0.1 0.2 0.3
        cat_boundaries=0 1
        cat_threshold=10

        Tree=1
        num_leaves=1
        leaf_value=1

        end of trees
        """;

    /// <summary>
    /// Worked cases: 0.2 and 0.5 go left, since the split uses &lt;=, giving 0.1 + 1.0 = 1.1. 0.9
    /// with category 3 gives 1.2. Categories 2, -1 and 40, which lie outside the bitset, all give
    /// 1.3. NaN in feature 0 is expected to go left. Iterations of 1 keeps only tree 0, giving 0.1.
    /// </summary>
    [Theory]
    [InlineData(0.2, 0, -1, 1.1)]
    [InlineData(0.5, 0, -1, 1.1)]
    [InlineData(0.9, 3, -1, 1.2)]
    [InlineData(0.9, 2, -1, 1.3)]
    [InlineData(0.9, -1, -1, 1.3)]
    [InlineData(0.9, 40, -1, 1.3)]
    [InlineData(double.NaN, 1, -1, 1.1)]
    [InlineData(0.2, 0, 1, 0.1)]
    public void BinaryForestWalksSplitsAndAppliesSigmoid(double a, double b, int iterations, double raw)
    {
        var forest = new LightGbmForest(Binary);
        // An iterations value of -1 uses every tree; the expected raw sum is mapped through
        // 1/(1+e^-raw).
        Assert.Equal(1 / (1 + Math.Exp(-raw)), forest.Predict([a, b], iterations)[0], 12);
    }

    [Fact]
    public void MulticlassTreesAddToTheirClassAndSoftmax()
    {
        // Trees alternate between the two classes. Trees 0 and 2 sum to 2 for class 0, and trees 1
        // and 3 sum to 0 for class 1, so softmax gives e^2/(e^2+1). The four trees over two
        // classes count as 2 iterations.
        var forest = new LightGbmForest("""
            version=v4
            num_class=2
            max_feature_idx=0
            objective=multiclass num_class:2
            Tree=0
            leaf_value=1
            Tree=1
            leaf_value=0
            Tree=2
            leaf_value=1
            Tree=3
            leaf_value=0
            """);
        var p = forest.Predict([0.0]);
        Assert.Equal(Math.Exp(2) / (Math.Exp(2) + 1), p[0], 12);
        Assert.Equal(1, p.Sum(), 12);
        Assert.Equal(2, forest.Iterations);
    }

    /// <summary>
    /// The cases are: version v3, a poisson objective, num_class 2 with a single tree, a left child
    /// pointing at node 1 when only node 0 exists, and split feature 3 beyond max_feature_idx 0.
    /// </summary>
    [Theory]
    [InlineData("version=v3\nnum_class=1\nmax_feature_idx=0\nobjective=binary\nTree=0\nleaf_value=1")]
    [InlineData("version=v4\nnum_class=1\nmax_feature_idx=0\nobjective=poisson\nTree=0\nleaf_value=1")]
    [InlineData("version=v4\nnum_class=2\nmax_feature_idx=0\nobjective=multiclass\nTree=0\nleaf_value=1")]
    [InlineData("version=v4\nnum_class=1\nmax_feature_idx=0\nobjective=binary\nTree=0\nsplit_feature=0\nthreshold=1\ndecision_type=0\nleft_child=1\nright_child=-1\nleaf_value=1 2")]
    [InlineData("version=v4\nnum_class=1\nmax_feature_idx=0\nobjective=binary\nTree=0\nsplit_feature=3\nthreshold=1\ndecision_type=0\nleft_child=-1\nright_child=-2\nleaf_value=1 2")]
    public void RejectsUnsupportedOrMalformedModels(string text) =>
        Assert.Throws<InvalidDataException>(() => new LightGbmForest(text));
}
