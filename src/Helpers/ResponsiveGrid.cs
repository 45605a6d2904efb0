using System.Windows;
using System.Windows.Controls;

namespace LanriRel.Helpers;

/// <summary>
/// Attached property that turns a <see cref="Grid"/>'s 2-column layout into a
/// 1-column vertical stack when its actual width falls below
/// <see cref="StackBelowWidthProperty"/>. WPF Grids can't restack columns at
/// runtime — the row/column count is structural — so we save the original
/// geometry on the first update and rewrite it from scratch on each crossing.
/// </summary>
/// <remarks>
/// In stack mode children are placed in (Row, Column) order, one Auto-height
/// row each. In wide mode every child is restamped with its remembered
/// Row/Column/RowSpan/ColumnSpan and the grid gets back its original
/// definitions.
/// </remarks>
public static class ResponsiveGrid
{
    /// <summary>Width below which the Grid stacks. 0 disables the behaviour.</summary>
    public static readonly DependencyProperty StackBelowWidthProperty =
        DependencyProperty.RegisterAttached(
            "StackBelowWidth",
            typeof(double),
            typeof(ResponsiveGrid),
            new PropertyMetadata(0.0, Attach));

    private static readonly DependencyProperty LayoutProperty =
        DependencyProperty.RegisterAttached("Layout", typeof(Layout), typeof(ResponsiveGrid));

    public static double GetStackBelowWidth(DependencyObject target) => (double)target.GetValue(StackBelowWidthProperty);
    public static void SetStackBelowWidth(DependencyObject target, double value) => target.SetValue(StackBelowWidthProperty, value);

    private static void Attach(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not Grid grid)
        {
            return;
        }

        // Removing before adding keeps a single handler pair when the property is set more than
        // once on the same grid.
        grid.Loaded -= OnLoaded;
        grid.SizeChanged -= OnSizeChanged;
        grid.Loaded += OnLoaded;
        grid.SizeChanged += OnSizeChanged;

        // Loaded has already fired for a grid that is on screen, so apply the layout now.
        if (grid.IsLoaded)
        {
            Update(grid);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs args) => Update((Grid)sender);
    private static void OnSizeChanged(object sender, SizeChangedEventArgs args) => Update((Grid)sender);

    private static void Update(Grid grid)
    {
        // Before the first measure ActualWidth is 0, which would fall below any positive threshold
        // and stack too early.
        if (grid.ActualWidth <= 0)
        {
            return;
        }

        var layout = (Layout?)grid.GetValue(LayoutProperty);
        if (layout is null)
        {
            // The snapshot is taken once, so children added later are never moved by this class.
            layout = new Layout
            {
                Columns = grid.ColumnDefinitions.ToArray(),
                Rows = grid.RowDefinitions.ToArray(),
                Children = grid.Children.Cast<UIElement>()
                    .Select(c => (c, Row: Grid.GetRow(c), Column: Grid.GetColumn(c), RowSpan: Grid.GetRowSpan(c), ColumnSpan: Grid.GetColumnSpan(c)))
                    .OrderBy(c => c.Row)
                    .ThenBy(c => c.Column)
                    .ToArray()
            };
            grid.SetValue(LayoutProperty, layout);
        }

        // A threshold of 0 never stacks, because the width here is always positive. A width equal
        // to the threshold stays wide.
        var stack = grid.ActualWidth < GetStackBelowWidth(grid);
        // Stacked starts false, so the first wide update leaves the grid untouched.
        if (stack == layout.Stacked)
        {
            return;
        }

        layout.Stacked = stack;
        // Clearing detaches the saved definitions so the same instances can be added back in wide
        // mode.
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();

        if (stack)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // For example, children at (0,0), (0,1) and (1,0) go to rows 0, 1 and 2.
            var i = 0;
            foreach (var (child, _, _, _, _) in layout.Children)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(child, i++);
                Grid.SetColumn(child, 0);
                Grid.SetRowSpan(child, 1);
                Grid.SetColumnSpan(child, 1);
            }
        }
        else
        {
            foreach (var column in layout.Columns)
            {
                grid.ColumnDefinitions.Add(column);
            }

            foreach (var row in layout.Rows)
            {
                grid.RowDefinitions.Add(row);
            }

            foreach (var (child, row, col, rowSpan, colSpan) in layout.Children)
            {
                Grid.SetRow(child, row);
                Grid.SetColumn(child, col);
                Grid.SetRowSpan(child, rowSpan);
                Grid.SetColumnSpan(child, colSpan);
            }
        }
    }

    private sealed class Layout
    {
        public required ColumnDefinition[] Columns { get; init; }
        public required RowDefinition[] Rows { get; init; }
        public required (UIElement Child, int Row, int Column, int RowSpan, int ColumnSpan)[] Children { get; init; }
        public bool Stacked { get; set; }
    }
}
