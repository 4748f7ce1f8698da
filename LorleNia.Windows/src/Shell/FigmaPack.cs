/*
 * Lays out child elements in side-by-side columns and separately works out a balanced split of
 * ordered heights into columns. The panel's measure pass parses the Columns string, decides
 * whether to stack, and caches column offsets and widths in fields that the arrange pass reuses.
 * Arrange recomputes those only when its final width differs from the measured width by more than
 * half a pixel. A child's column comes from its attached Column value, then from a
 * ContentPresenter's generated content, then from its index. FigmaBalancedPack works on a plain
 * list of heights and returns a column index for each one.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorleNia.Windows.Shell;

/// <summary>
/// WPF has no shared-height columns and wrapping columns can't balance (a wrapped
/// WrapPanel only fills row-major). This panel parses Grid-like column tokens
/// (fixed px and "n*"), lays each child into its declared column at that column's
/// share of the width, and packs each column independently top-down. Below
/// StackBelow width, with one column, or with unbounded width, all children stack
/// in a single column instead. Collapsed or empty children take no space and no gap.
/// </summary>
public sealed class FigmaColumnsPanel : Panel
{
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register("Columns", typeof(string), typeof(FigmaColumnsPanel),
            new FrameworkPropertyMetadata("*", FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register("Gap", typeof(double), typeof(FigmaColumnsPanel),
            new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty RowGapProperty =
        DependencyProperty.Register("RowGap", typeof(double), typeof(FigmaColumnsPanel),
            new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty StackBelowProperty =
        DependencyProperty.Register("StackBelow", typeof(double), typeof(FigmaColumnsPanel),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Column defaults to -1, meaning unset; AffectsParentMeasure makes a change on a child
    /// re-measure this panel.
    /// </summary>
    public static readonly DependencyProperty ColumnProperty =
        DependencyProperty.RegisterAttached("Column", typeof(int), typeof(FigmaColumnsPanel),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>
    /// These four fields are written by MeasureOverride and read by ArrangeOverride, so arrange
    /// depends on a measure pass having run first.
    /// </summary>
    private bool _stacked;
    private double _width;
    private double[] _x = Array.Empty<double>();
    private double[] _w = Array.Empty<double>();

    public string Columns
    {
        get => (string)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public double RowGap
    {
        get => (double)GetValue(RowGapProperty);
        set => SetValue(RowGapProperty, value);
    }

    public double StackBelow
    {
        get => (double)GetValue(StackBelowProperty);
        set => SetValue(StackBelowProperty, value);
    }

    public static int GetColumn(DependencyObject element) => (int)element.GetValue(ColumnProperty);
    public static void SetColumn(DependencyObject element, int value) => element.SetValue(ColumnProperty, value);

    protected override Size MeasureOverride(Size available)
    {
        var specs = ParseColumns(Columns);
        var width = available.Width;
        // Stacking wins when width is unbounded, there is at most one column token, or width is
        // below StackBelow; with StackBelow at its default of 0 only the first two cases apply.
        // Example: Columns "300,*" at width 500 with StackBelow 640 stacks.
        _stacked = double.IsInfinity(width) || specs.Count <= 1 || width < StackBelow;
        _width = double.IsInfinity(width) ? 0d : width;

        if (_stacked)
        {
            double height = 0, w = 0;
            var any = false;
            foreach (UIElement child in InternalChildren)
            {
                // Measure must run before Takes, because Takes reads DesiredSize and that is only
                // current after Measure.
                child.Measure(new Size(width, double.PositiveInfinity));
                if (!Takes(child))
                    continue;                        // collapsed or empty: no gap
                if (any)
                    height += RowGap;
                height += child.DesiredSize.Height;
                w = Math.Max(w, child.DesiredSize.Width);
                any = true;
            }

            // With unbounded width the panel reports its widest visible child; otherwise it claims
            // the whole available width.
            return new Size(double.IsInfinity(width) ? w : width, height);
        }

        ComputeColumns(specs, width);
        var heights = new double[specs.Count];
        var counts = new int[specs.Count];
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            var column = ColumnOf(child, i, specs.Count);
            // Each child is measured at its own column's width with unbounded height, so its
            // height reflects that column's width.
            child.Measure(new Size(_w[column], double.PositiveInfinity));
            if (!Takes(child))
                continue;
            // The per-column count puts RowGap only between visible children; e.g. visible heights
            // 100, 50 and 80 in one column with RowGap 16 give 262.
            if (counts[column]++ > 0)
                heights[column] += RowGap;
            heights[column] += child.DesiredSize.Height;
        }

        // The panel's height is that of its tallest column.
        double tallest = 0;
        foreach (var h in heights)
            tallest = Math.Max(tallest, h);
        return new Size(width, tallest);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (_stacked)
        {
            double y = 0;
            var any = false;
            foreach (UIElement child in InternalChildren)
            {
                if (!Takes(child))
                {
                    // Children that take no space are still arranged, at zero height at the
                    // current y, so they take part in layout without moving later children.
                    child.Arrange(new Rect(0, y, finalSize.Width, 0));
                    continue;
                }

                if (any)
                    y += RowGap;
                child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height;
                any = true;
            }

            return finalSize;
        }

        var specs = ParseColumns(Columns);
        // Within half a pixel of the measured width, the offsets and widths cached by measure are
        // reused.
        if (Math.Abs(finalSize.Width - _width) > 0.5)
            ComputeColumns(specs, finalSize.Width);

        var columnY = new double[specs.Count];
        var counts = new int[specs.Count];
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            var column = ColumnOf(child, i, specs.Count);
            if (!Takes(child))
            {
                child.Arrange(new Rect(_x[column], columnY[column], _w[column], 0));
                continue;
            }

            if (counts[column]++ > 0)
                columnY[column] += RowGap;
            child.Arrange(new Rect(_x[column], columnY[column], _w[column], child.DesiredSize.Height));
            columnY[column] += child.DesiredSize.Height;
        }

        return finalSize;
    }

    // Resolve the child's own Column first; an unset child may be a ContentPresenter
    // whose generated content carries it. The enumeration index is the final fallback.
    private static int ColumnOf(UIElement child, int index, int count)
    {
        var column = GetColumn(child);
        if (column < 0 && child is ContentPresenter presenter)
        {
            // ApplyTemplate builds the presenter's content, so its first visual child can be read
            // for a Column value.
            presenter.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(presenter) > 0
                && VisualTreeHelper.GetChild(presenter, 0) is { } content)
                column = GetColumn(content);
        }

        // An unset column falls back to the child's index, and every value is clamped; with two
        // columns, child 5 lands in column 1.
        return Math.Clamp(column < 0 ? index : column, 0, count - 1);
    }

    /// <summary>
    /// A child counts only when it isn't collapsed and measured taller than half a pixel, so empty
    /// content gets neither height nor gap.
    /// </summary>
    private static bool Takes(UIElement child) =>
        child.Visibility != Visibility.Collapsed && child.DesiredSize.Height > 0.5;

    private void ComputeColumns(List<(double Value, bool Star)> specs, double width)
    {
        _width = width;
        _x = new double[specs.Count];
        _w = new double[specs.Count];
        double fixedSum = 0, stars = 0;
        foreach (var (value, star) in specs)
        {
            if (star)
                stars += value;
            else
                fixedSum += value;
        }

        // Star columns share what is left after fixed columns and the gaps between columns, never
        // below zero. Example: "300,*,2*" at width 1000 with Gap 20 leaves 660, giving widths 300,
        // 220, 440 and offsets 0, 320, 560.
        var starSpace = Math.Max(0d, width - fixedSum - Gap * (specs.Count - 1));

        double x = 0;
        for (var i = 0; i < specs.Count; i++)
        {
            var (value, star) = specs[i];
            _w[i] = star ? (stars > 0 ? starSpace * value / stars : 0) : value;
            _x[i] = x;
            x += _w[i] + Gap;
        }
    }

    private static List<(double, bool)> ParseColumns(string spec)
    {
        var result = new List<(double, bool)>();
        // A null spec acts as "*"; tokens are trimmed and empty ones dropped. A bare "*" weighs 1,
        // and a token that is not a number makes double.Parse throw a FormatException.
        foreach (var raw in (spec ?? "*").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (raw.EndsWith('*'))
            {
                result.Add((raw.Length == 1 ? 1 : double.Parse(raw[..^1], CultureInfo.InvariantCulture), true));
            }
            else
            {
                result.Add((double.Parse(raw, CultureInfo.InvariantCulture), false));
            }
        }

        // A spec with no tokens still yields one star column, so later arrays are never empty.
        if (result.Count == 0)
            result.Add((1, true));
        return result;
    }
}

/// <summary>
/// Splits an ordered list of card heights into at most N contiguous column runs,
/// minimizing the tallest column — a small linear-partition DP with `columns - 1`
/// breakpoints. Cards keep their order; ties keep earlier cards in earlier columns.
/// Returns the column index of each card.
/// </summary>
public static class FigmaBalancedPack
{
    public static int[] Contiguous(IReadOnlyList<double> heights, int columns, double rowGap)
    {
        var n = heights.Count;
        var ids = new int[n];
        // With no heights or at most one column, every id stays 0.
        if (n == 0 || columns <= 1)
            return ids;
        // Columns are capped at the number of heights.
        columns = Math.Min(columns, n);

        // Column height over visible cards only: empty cards add neither height nor a gap.
        double Run(int from, int to)
        {
            double height = 0;
            var any = false;
            for (var i = from; i < to; i++)
            {
                if (heights[i] <= 0.5)
                    continue;
                if (any)
                    height += rowGap;
                height += heights[i];
                any = true;
            }

            return height;
        }

        // dp[c, k] holds the smallest possible tallest column when the first k heights are split
        // into c + 1 runs; cut[c, k] holds where the last of those runs starts.
        var dp = new double[columns, n + 1];
        var cut = new int[columns, n + 1];
        for (var k = 0; k <= n; k++)
            dp[0, k] = Run(0, k);
        for (var c = 1; c < columns; c++)
        {
            for (var k = 0; k <= n; k++)
            {
                dp[c, k] = double.MaxValue;
                // Every start of the last run is tried, from k down to 0, so the first candidate
                // is an empty last run.
                for (var cut0 = k; cut0 >= 0; cut0--)
                {
                    var candidate = Math.Max(dp[c - 1, cut0], Run(cut0, k));
                    // A candidate must win by more than 0.01 px, so near ties keep the latest
                    // cut and earlier cards stay in earlier columns.
                    if (candidate < dp[c, k] - 0.01)
                    {
                        dp[c, k] = candidate;
                        cut[c, k] = cut0;
                    }
                }
            }
        }

        // Cuts are walked back from the last column to label each run. Example: heights 100, 100,
        // 200, two columns, gap 0: a cut at 2 gives max(200, 200) = 200, beating 400 and 300, so
        // the ids are 0, 0, 1.
        var end = n;
        for (var c = columns - 1; c >= 0; c--)
        {
            var start = c == 0 ? 0 : cut[c, end];
            for (var i = start; i < end; i++)
                ids[i] = c;
            end = start;
        }

        return ids;
    }
}
