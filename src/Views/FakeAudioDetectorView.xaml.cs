/*
 * Draws a spectrum plot for the selected detector result onto PsdCanvas, and passes the header
 * checkbox state to the view model. Grid selection changes and canvas resizes both call
 * RedrawPsdCurve, which clears the canvas and rebuilds everything from scratch. It draws the
 * frequency markers and dB grid first. Only when the view model has a selected result with paired,
 * non-trivial frequency and magnitude arrays does it add a filled curve, its outline and a cutoff
 * line with a label. Frequency maps linearly to x over 0 to 22050 Hz, and level maps to y from 0
 * dB at the top to -90 dB at the bottom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using LanriRel.ViewModels;

namespace LanriRel.Views
{
    public partial class FakeAudioDetectorView : UserControl
    {
        public FakeAudioDetectorView()
        {
            InitializeComponent();
        }

        private void HeaderSelectAllCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the DataContext is a FakeAudioDetectorViewModel, and an
            // indeterminate (null) check state counts as unchecked.
            if (sender is CheckBox cb && DataContext is FakeAudioDetectorViewModel vm)
            {
                vm.ToggleSelectAllVisible(cb.IsChecked == true);
            }
        }

        private void DataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The plot depends on the selected result, so every selection change rebuilds it.
            RedrawPsdCurve();
        }

        private void PsdCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Every coordinate comes from the current canvas size, so a resize must redraw
            // everything.
            RedrawPsdCurve();
        }

        private void RedrawPsdCurve()
        {
            if (PsdCanvas == null) return;
            // Clearing first stops old shapes from piling up across redraws, and it leaves the
            // canvas empty when the size check below fails.
            PsdCanvas.Children.Clear();

            double w = PsdCanvas.ActualWidth;
            double h = PsdCanvas.ActualHeight;
            // A canvas smaller than 50 by 30 pixels shows nothing.
            if (w < 50 || h < 30) return;

            // This is the right edge of the frequency axis, so x = freq / 22050 * width.
            double maxFreq = 22050;
            double[] markerFrequencies = new double[] { 16000, 18000, 20000, 22000 };
            string[] labels = new string[] { "16k (128k)", "18k (192k)", "20k (320k)", "22k (Lossless)" };
            Color[] markerColors = new Color[]
            {
                Color.FromRgb(239, 68, 68),   // Red
                Color.FromRgb(245, 158, 11),  // Amber
                Color.FromRgb(16, 185, 129),  // Teal
                Color.FromRgb(59, 130, 246)   // Blue
            };

            // Draw dashed marker lines
            for (int i = 0; i < markerFrequencies.Length; i++)
            {
                double freq = markerFrequencies[i];
                // For example, a width of 441 puts the 16000 Hz marker at x = 320.
                double x = (freq / maxFreq) * w;

                Line markerLine = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = h,
                    Stroke = new SolidColorBrush(markerColors[i]) { Opacity = 0.35 },
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 3, 3 }
                };
                PsdCanvas.Children.Add(markerLine);

                TextBlock markerLabel = new TextBlock
                {
                    Text = labels[i],
                    FontSize = 9,
                    Foreground = new SolidColorBrush(markerColors[i]) { Opacity = 0.75 }
                };
                // The label's left edge is capped at width minus 70 so the text of markers near
                // the right edge stays on the canvas.
                Canvas.SetLeft(markerLabel, Math.Min(x + 2, w - 70));
                Canvas.SetTop(markerLabel, 2);
                PsdCanvas.Children.Add(markerLabel);
            }

            // Draw grid lines for dB measures (-20, -40, -60, -80)
            double[] dbGrid = new double[] { -20, -40, -60, -80 };
            foreach (var db in dbGrid)
            {
                // This uses the same 0 to -90 dB scale as the curve, so with a height of 180, -20
                // dB lands at y = 40.
                double y = (-db / 90.0) * h;
                Line gridLine = new Line
                {
                    X1 = 28,
                    Y1 = y,
                    X2 = w,
                    Y2 = y,
                    Stroke = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                    StrokeThickness = 1
                };
                PsdCanvas.Children.Add(gridLine);

                TextBlock dbLabel = new TextBlock
                {
                    Text = $"{db:0}dB",
                    FontSize = 8,
                    Foreground = new SolidColorBrush(Color.FromArgb(120, 160, 175, 200))
                };
                Canvas.SetLeft(dbLabel, 2);
                // The label sits centred on its line but is never pushed above the canvas top.
                Canvas.SetTop(dbLabel, Math.Max(0, y - 6));
                PsdCanvas.Children.Add(dbLabel);
            }

            // Get selected result
            if (DataContext is not FakeAudioDetectorViewModel vm || vm.SelectedResult == null)
            {
                return;
            }

            var result = vm.SelectedResult;
            float[] psdFreqs = result.PsdFrequencies;
            float[] psdMags = result.PsdMagnitudesDb;

            // The two arrays must pair index by index and hold at least two points, or no curve is
            // drawn.
            if (psdFreqs == null || psdMags == null || psdFreqs.Length != psdMags.Length || psdFreqs.Length <= 1)
                return;

            // Polygon building
            PointCollection polyPoints = new PointCollection();
            // Starting and ending at the bottom corners closes the polygon along the baseline, so
            // the fill sits under the curve.
            polyPoints.Add(new Point(0, h)); // Bottom-left

            for (int i = 0; i < psdFreqs.Length; i++)
            {
                double x = (psdFreqs[i] / maxFreq) * w;
                // Samples are taken in array order, and the first one past the right edge ends the
                // loop.
                if (x > w) break;

                // Clamping keeps out-of-range magnitudes inside the canvas vertically.
                double magDb = Math.Clamp(psdMags[i], -90.0, 0.0);
                double y = ((-magDb) / 90.0) * h;
                polyPoints.Add(new Point(x, y));
            }
            polyPoints.Add(new Point(w, h)); // Bottom-right

            // Curve and polygon colors based on status
            Color accentColor = result.Status switch
            {
                Models.AuthenticityStatus.FakeUpscaled => Color.FromRgb(239, 68, 68), // Red
                Models.AuthenticityStatus.DarkMasterAnalog => Color.FromRgb(245, 158, 11), // Orange
                Models.AuthenticityStatus.VerifiedReal => Color.FromRgb(16, 185, 129), // Teal
                Models.AuthenticityStatus.SuspiciousOrInconclusive => Color.FromRgb(56, 189, 248),
                _ => Color.FromRgb(0, 229, 255)
            };

            // Create linear gradient brush
            LinearGradientBrush fillGradient = new LinearGradientBrush();
            // The gradient runs vertically from alpha 100 at the top to alpha 10 at the bottom.
            fillGradient.StartPoint = new Point(0, 0);
            fillGradient.EndPoint = new Point(0, 1);
            fillGradient.GradientStops.Add(new GradientStop(Color.FromArgb(100, accentColor.R, accentColor.G, accentColor.B), 0.0));
            fillGradient.GradientStops.Add(new GradientStop(Color.FromArgb(10, accentColor.R, accentColor.G, accentColor.B), 1.0));

            Polygon filledPolygon = new Polygon
            {
                Points = polyPoints,
                Fill = fillGradient
            };
            PsdCanvas.Children.Add(filledPolygon);

            // Draw outline polyline of the curve itself
            PointCollection polyLinePts = new PointCollection();
            // Skipping the first and last points drops the two bottom corners, so the outline
            // follows only the measured curve.
            for (int i = 1; i < polyPoints.Count - 1; i++)
            {
                polyLinePts.Add(polyPoints[i]);
            }

            Polyline polyLine = new Polyline
            {
                Points = polyLinePts,
                Stroke = new SolidColorBrush(accentColor),
                StrokeThickness = 1.8
            };
            PsdCanvas.Children.Add(polyLine);

            // Draw a vertical line at the estimated spectral cutoff
            if (result.SpectralCutoffHz > 0)
            {
                double cx = (result.SpectralCutoffHz / maxFreq) * w;
                Line cutoffLine = new Line
                {
                    X1 = cx,
                    Y1 = 0,
                    X2 = cx,
                    Y2 = h,
                    Stroke = new SolidColorBrush(accentColor),
                    StrokeThickness = 2
                };
                PsdCanvas.Children.Add(cutoffLine);

                // Draw marker overlay text box at cutoff
                Border overlay = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(20, 20, 24)),
                    BorderBrush = new SolidColorBrush(accentColor),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 2, 4, 2),
                    Child = new TextBlock
                    {
                        Text = $"Muro: {result.SpectralCutoffKhz:0.0} kHz",
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(accentColor)
                    }
                };
                // The box is roughly centred on the cutoff and clamped between 5 and width minus
                // 100. Math.Max keeps the upper bound at least 5, so Math.Clamp never gets min
                // greater than max on narrow canvases.
                Canvas.SetLeft(overlay, Math.Clamp(cx - 45, 5, Math.Max(5, w - 100)));
                // The label sits just above the bottom edge.
                Canvas.SetTop(overlay, h - 24);
                PsdCanvas.Children.Add(overlay);
            }
        }
    }
}
