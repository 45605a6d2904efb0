/*
 * Draws a Camelot key wheel of twelve clock positions, each split into an inner A wedge and an
 * outer B wedge, and labels each with its Camelot key and the classic name from KeyNotationHelper.
 * All drawing happens in OnRender, which the two dependency properties trigger again when they
 * change. HighlightNumber picks one clock to emphasise and dims the clocks that are not next to
 * it. Polar turns an angle and radius into a point, Wedge builds each ring segment from those
 * points, and DrawText centres every label on a given point.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LanriRel.Helpers;

namespace LanriRel.Views.Controls;

public sealed class CamelotWheelControl : FrameworkElement
{
    /// <summary>
    /// Its value comes from the resource reference that the constructor sets, so the legend follows
    /// the active resource dictionary. The default text is used only when that resource cannot be
    /// found.
    /// </summary>
    private static readonly DependencyProperty ModeLegendProperty =
        DependencyProperty.Register(nameof(ModeLegend), typeof(string), typeof(CamelotWheelControl),
            new FrameworkPropertyMetadata("A menor · B mayor", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// 0 means no highlight. Values 1 to 12 pick a clock position, and any other value leaves every
    /// wedge dimmed with no outline.
    /// </summary>
    public static readonly DependencyProperty HighlightNumberProperty =
        DependencyProperty.Register(nameof(HighlightNumber), typeof(int), typeof(CamelotWheelControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public string ModeLegend
    {
        get => (string)GetValue(ModeLegendProperty);
        set => SetValue(ModeLegendProperty, value);
    }

    public CamelotWheelControl() => SetResourceReference(ModeLegendProperty, "LibUI_WheelModes");

    public int HighlightNumber
    {
        get => (int)GetValue(HighlightNumberProperty);
        set => SetValue(HighlightNumberProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double diameter = Math.Min(ActualWidth, ActualHeight);
        // Below 80 pixels nothing is drawn, not even the background.
        if (diameter < 80) return;

        Color panelColor = (TryFindResource("SurfaceModalBrush") as SolidColorBrush)?.Color
            ?? Color.FromRgb(26, 33, 48);
        dc.DrawRectangle(new SolidColorBrush(panelColor), null, new Rect(0, 0, ActualWidth, ActualHeight));

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The 3 pixel inset keeps the 2 pixel separator pen inside the control's bounds.
        double outer = diameter / 2 - 3;
        var separator = new Pen(new SolidColorBrush(Color.FromRgb(15, 20, 30)), 2);

        for (int clock = 1; clock <= 12; clock++)
        {
            int distance = Math.Abs(clock - HighlightNumber);
            bool active = clock == HighlightNumber;
            // A distance of 11 catches the wrap between 12 and 1. With 12 highlighted, clocks 1
            // and 11 are compatible; with nothing highlighted, none is.
            bool compatible = HighlightNumber != 0 && distance is 1 or 11;
            Color hue = (TryFindResource($"Camelot{clock}Brush") as SolidColorBrush)?.Color ?? Colors.SlateBlue;
            // With HighlightNumber 5, clock 5 gets 1, clocks 4 and 6 get 0.9, and the rest get
            // 0.25. With 0, every clock gets full opacity.
            double opacity = HighlightNumber == 0 || active ? 1 : compatible ? 0.9 : 0.25;
            var brush = new SolidColorBrush(hue) { Opacity = opacity };
            // Screen y grows downward, so -90 degrees points straight up: clock 1 sits at the top,
            // and each clock turns 30 degrees clockwise, which puts clock 4 at 0 degrees on the
            // right.
            double mid = -90 + (clock - 1) * 30;

            foreach (char mode in new[] { 'A', 'B' })
            {
                // A fills the band from 32% to 66% of the outer radius, and B fills the band from
                // 66% to 100%, so the two rings meet without a gap.
                double inner = outer * (mode == 'A' ? 0.32 : 0.66);
                double ring = outer * (mode == 'A' ? 0.66 : 1.0);
                StreamGeometry wedge = Wedge(center, inner, ring, mid - 15, mid + 15);
                dc.DrawGeometry(brush, separator, wedge);
                if (active || compatible)
                {
                    // The outline is drawn as a second pass over the filled wedge: 2 pixels of
                    // white for the active clock, and a 1 pixel half-transparent line for its
                    // neighbours.
                    dc.DrawGeometry(null, new Pen(active ? Brushes.White : new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), active ? 2 : 1), wedge);
                }

                Point label = Polar(center, (inner + ring) / 2, mid);
                string key = $"{clock}{mode}";
                // The hue is blended over the panel colour at the wedge's opacity, so the text
                // colour is chosen for the colour actually seen, not for the full-strength hue.
                Brush foreground = ColorContrast.ReadableText(ColorContrast.Composite(hue, panelColor, opacity));
                DrawText(dc, key, label.X, label.Y - 8, diameter / 27, foreground, true);
                DrawText(dc, KeyNotationHelper.ConvertCamelotToClassic(key), label.X, label.Y + 7, diameter / 34, foreground, false);
            }
        }

        // The centre shows the highlighted pair, for example "5A / 5B", or "CAMELOT" when the
        // value is outside 1 to 12.
        DrawText(dc, HighlightNumber is >= 1 and <= 12 ? $"{HighlightNumber}A / {HighlightNumber}B" : "CAMELOT", center.X, center.Y - 10, diameter / 24, Brushes.White, true);
        DrawText(dc, ModeLegend, center.X, center.Y + 9, diameter / 39, Brushes.LightSlateGray, false);
    }

    private void DrawText(DrawingContext dc, string value, double x, double y, double fontSize, Brush color, bool bold)
    {
        var text = new FormattedText(value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            fontSize, color, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The point given is the centre of the text, so half the measured width and height are
        // subtracted.
        dc.DrawText(text, new Point(x - text.Width / 2, y - text.Height / 2));
    }

    private static Point Polar(Point center, double radius, double angle)
    {
        // Angles are in degrees. Because y points down, positive angles turn clockwise on screen.
        double radians = angle * Math.PI / 180;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }

    private static StreamGeometry Wedge(Point center, double inner, double outer, double start, double end)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            // The figure is closed and filled, so the final inner arc returns to this starting
            // point.
            context.BeginFigure(Polar(center, inner, start), true, true);
            context.LineTo(Polar(center, outer, start), true, false);
            // Each wedge spans 30 degrees, so the small-arc flag is always correct. The outer edge
            // runs clockwise from start to end, and the inner edge comes back counterclockwise.
            context.ArcTo(Polar(center, outer, end), new Size(outer, outer), 0, false, SweepDirection.Clockwise, true, false);
            context.LineTo(Polar(center, inner, end), true, false);
            context.ArcTo(Polar(center, inner, start), new Size(inner, inner), 0, false, SweepDirection.Counterclockwise, true, false);
        }
        // Freezing the geometry makes it read-only, which lets WPF skip change tracking for it.
        geometry.Freeze();
        return geometry;
    }
}
