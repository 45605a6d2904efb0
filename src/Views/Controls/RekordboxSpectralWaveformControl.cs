/*
 * Draws a three-band spectral waveform as mirrored vertical bars around a centre line, with a time
 * ruler along the bottom, hot-cue lines with lettered tags in a top strip, and a red playhead.
 * Everything is painted in OnRender from four dependency properties, and setting any of them
 * triggers a redraw. A left click turns its horizontal position into a seek time in seconds. A
 * click in the top strip near a cue line raises a cue click and then a seek to that cue's time.
 * Mouse moves set the tooltip with similar hit rules. The 26 px cue strip height appears in both
 * OnRender and OnMouseDown, so both must change together.
 */
using LanriRel.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LanriRel.Views.Controls;

/// <summary>
/// Custom-drawn element with no template or children; all visuals come from OnRender and all input
/// handling from the mouse overrides below.
/// </summary>
public class RekordboxSpectralWaveformControl : FrameworkElement
{
    /// <summary>
    /// AffectsRender redraws only when the property value itself changes, so a new list instance
    /// must be assigned; adding items to the same list does not repaint.
    /// </summary>
    public static readonly DependencyProperty WaveformPointsProperty =
        DependencyProperty.Register(nameof(WaveformPoints), typeof(IReadOnlyList<SpectralWaveformPoint>), typeof(RekordboxSpectralWaveformControl), 
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HotCuesProperty =
        DependencyProperty.Register(nameof(HotCues), typeof(IReadOnlyList<VisualHotCue>), typeof(RekordboxSpectralWaveformControl), 
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TotalDurationProperty =
        DependencyProperty.Register(nameof(TotalDuration), typeof(TimeSpan), typeof(RekordboxSpectralWaveformControl), 
            new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CurrentPlaybackPositionProperty =
        DependencyProperty.Register(nameof(CurrentPlaybackPosition), typeof(TimeSpan), typeof(RekordboxSpectralWaveformControl), 
            new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<SpectralWaveformPoint> WaveformPoints
    {
        get => (IReadOnlyList<SpectralWaveformPoint>)GetValue(WaveformPointsProperty);
        set => SetValue(WaveformPointsProperty, value);
    }

    public IReadOnlyList<VisualHotCue> HotCues
    {
        get => (IReadOnlyList<VisualHotCue>)GetValue(HotCuesProperty);
        set => SetValue(HotCuesProperty, value);
    }

    public TimeSpan TotalDuration
    {
        get => (TimeSpan)GetValue(TotalDurationProperty);
        set => SetValue(TotalDurationProperty, value);
    }

    public TimeSpan CurrentPlaybackPosition
    {
        get => (TimeSpan)GetValue(CurrentPlaybackPositionProperty);
        set => SetValue(CurrentPlaybackPositionProperty, value);
    }

    /// <summary>
    /// SeekRequested carries seconds from the start of the track; for a hit on a cue tag,
    /// CueClicked is raised first and SeekRequested follows.
    /// </summary>
    public event Action<double>? SeekRequested;
    public event Action<VisualHotCue>? CueClicked;

    // Pinceles y estilos premium
    private static readonly Brush BackgroundBrush = new SolidColorBrush(Color.FromRgb(7, 10, 15));   // #070A0F
    private static readonly Brush BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59));     // #1E293B
    private static readonly Brush CenterlineBrush = new SolidColorBrush(Color.FromArgb(68, 51, 65, 85)); // #334155 44
    private static readonly Brush RulerTextBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139)); // #64748B
    private static readonly Brush PlayheadBrush = new SolidColorBrush(Color.FromRgb(255, 51, 68));   // #FF3344
    private static readonly Brush LowBrush = new SolidColorBrush(Color.FromRgb(0, 119, 255));        // Blue #0077FF
    private static readonly Brush MidBrush = new SolidColorBrush(Color.FromRgb(255, 153, 0));        // Orange #FF9900
    private static readonly Brush HighBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));     // Cyan #38BDF8

    private static readonly Typeface CueTypeface = new Typeface(new FontFamily("Segoe UI, Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface RulerTypeface = new Typeface(new FontFamily("Consolas, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// The brushes are static and shared by every instance, so they are frozen once here, which
    /// makes them read-only and usable from any thread.
    /// </summary>
    static RekordboxSpectralWaveformControl()
    {
        BackgroundBrush.Freeze();
        BorderBrush.Freeze();
        CenterlineBrush.Freeze();
        RulerTextBrush.Freeze();
        PlayheadBrush.Freeze();
        LowBrush.Freeze();
        MidBrush.Freeze();
        HighBrush.Freeze();
    }

    public RekordboxSpectralWaveformControl()
    {
        // Clipping hides anything drawn past the edges, such as the playhead triangle at x = 0,
        // which would otherwise extend 5 px to the left.
        ClipToBounds = true;
        Cursor = Cursors.Hand;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double w = ActualWidth;
        double h = ActualHeight;

        // Below 10 px in either direction nothing is drawn, not even the background; this also
        // keeps the Clamp bounds used for cues valid.
        if (w < 10 || h < 10)
        {
            return;
        }

        // Fondo y Borde Premium
        var rect = new Rect(0, 0, w, h);
        dc.DrawRoundedRectangle(BackgroundBrush, new Pen(BorderBrush, 1.0), rect, 6, 6);

        // Zona superior de Hot Cues y regla de tiempo inferior
        double cueStripHeight = 26.0;
        double rulerHeight = 18.0;
        double spectrumY = cueStripHeight;
        // Example: h = 120 gives a spectrum 76 px tall starting at y = 26, so its centre line sits
        // at y = 64. If h is under 44, the height goes negative, and bands with non-negative
        // values then draw no bars.
        double spectrumHeight = h - cueStripHeight - rulerHeight;

        double trackCenterY = spectrumY + spectrumHeight * 0.5;

        // Línea central base premium
        dc.DrawLine(new Pen(CenterlineBrush, 1.0),
            new Point(0, trackCenterY),
            new Point(w, trackCenterY));

        var points = WaveformPoints;
        if (points != null && points.Count > 0)
        {
            // Each point gets an equal horizontal slot. For example, w = 800 with 400 points gives
            // step 2 and bars 1.5 px wide. With 1600 points the step is 0.5, but bars keep the 1.5
            // px floor and so overlap.
            double step = w / points.Count;
            double barWidth = Math.Max(1.5, step - 0.5);

            // Half the spectrum height, less a 2 px margin, is the tallest a bar may reach above
            // or below the centre line; 76 px gives 36 px.
            double maxAmplitude = spectrumHeight * 0.5 - 2.0;

            var highPen = new Pen(HighBrush, barWidth);
            var midPen = new Pen(MidBrush, barWidth);
            var lowPen = new Pen(LowBrush, barWidth);

            // The three pens are built once per render, because the bar width depends on the point
            // count and the control width, and are then reused for every bar.
            highPen.Freeze();
            midPen.Freeze();
            lowPen.Freeze();

            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                double x = (i * step) + (barWidth * 0.5);

                // Bands are scaled 1.0, 0.85 and 0.7 and drawn high, then mid, then low, so each
                // later band paints over the earlier one. With all three bands at 1.0 and a 36 px
                // limit, the half-heights are 36, 30.6 and 25.2 px, so the higher bands show as
                // rims around the lower ones.
                double highY = p.High * maxAmplitude;
                double midY = p.Mid * maxAmplitude * 0.85;
                double lowY = p.Low * maxAmplitude * 0.7;

                // Dibujar High (arriba y abajo)
                if (highY > 0.5)
                {
                    dc.DrawLine(highPen, new Point(x, trackCenterY - highY), new Point(x, trackCenterY + highY));
                }

                // Dibujar Mid (arriba y abajo)
                if (midY > 0.5)
                {
                    dc.DrawLine(midPen, new Point(x, trackCenterY - midY), new Point(x, trackCenterY + midY));
                }

                // Dibujar Low (arriba y abajo)
                if (lowY > 0.5)
                {
                    dc.DrawLine(lowPen, new Point(x, trackCenterY - lowY), new Point(x, trackCenterY + lowY));
                }
            }
        }
        else
        {
            // Mensaje de espera elegante
            var msgText = new FormattedText(
                "Presiona 'Generar Onda Espectral' para analizar frecuencias y Hot Cues Rekordbox",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                RulerTypeface,
                12,
                RulerTextBrush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Centres the placeholder text both horizontally and on the spectrum's centre line.
            dc.DrawText(msgText, new Point((w - msgText.Width) * 0.5, trackCenterY - msgText.Height * 0.5));
        }

        // Reglas de Tiempo Inferiores (minutos)
        double totalSec = TotalDuration.TotalSeconds;
        if (totalSec > 1.0)
        {
            // Tick spacing grows with length. For example, a 240 s track gets 60 s ticks labelled
            // 1:00, 2:00 and 3:00. The loop starts at one interval and stops before the total, so
            // 0:00 and the end are never labelled.
            double intervalSec =
                totalSec <= 60 ? 10 :
                totalSec <= 180 ? 30 :
                totalSec <= 420 ? 60 : 120;

            for (double t = intervalSec; t < totalSec; t += intervalSec)
            {
                double tx = (t / totalSec) * w;
                
                // Marca inferior
                dc.DrawLine(new Pen(BorderBrush, 1.0), new Point(tx, h - rulerHeight), new Point(tx, h - rulerHeight + 4.0));
                
                var ts = TimeSpan.FromSeconds(t);
                var labelText = new FormattedText(
                    $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}",
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    RulerTypeface,
                    9.5,
                    RulerTextBrush,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    
                // Labels are centred on their tick; a label near either edge may be cut off by the
                // clipping.
                dc.DrawText(labelText, new Point(tx - (labelText.Width * 0.5), h - rulerHeight + 4.0));
            }
        }

        // Marcadores Hot Cues Estilo Rekordbox
        var cues = HotCues;
        // Cues are placed by PositionRatio alone, but they are drawn only when a duration over 0.1
        // s is known.
        if (cues != null && cues.Count > 0 && totalSec > 0.1)
        {
            foreach (var cue in cues)
            {
                // Math.Clamp needs its minimum not above its maximum; the 10 px early return
                // guarantees 2 <= w - 2 here.
                double cueX = Math.Clamp(cue.PositionRatio * w, 2, w - 2);

                // Línea vertical del Cue
                var cuePen = new Pen(cue.ColorBrush, 1.5);
                cuePen.Freeze();
                // The line starts 4 px above the spectrum and runs to the top of the ruler, so its
                // top end sits under the tag drawn next.
                dc.DrawLine(cuePen, new Point(cueX, cueStripHeight - 4), new Point(cueX, h - rulerHeight));

                // Etiqueta con el slot (letra) del Cue en la parte superior (Rekordbox Style)
                double labelW = 36.0;
                double labelH = 18.0;
                // Labels are 36 px wide and kept 2 px inside both edges, so a label can sit
                // off-centre from its line; a control narrower than a label keeps it at the left edge.
                double rectX = Math.Clamp(cueX - labelW * 0.5, 2, Math.Max(2, w - labelW - 2));
                var labelRect = new Rect(rectX, 3, labelW, labelH);

                // The tag is filled after the line is drawn, so it covers the top of the line; it
                // has no border pen.
                dc.DrawRoundedRectangle(cue.ColorBrush, null, labelRect, 3, 3);

                var labelText = new FormattedText(
                    $"[{cue.SlotLetter}]",
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    CueTypeface,
                    10.5,
                    Brushes.White,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);

                // Centres the slot text inside the 36 by 18 tag, which starts 3 px below the top
                // edge.
                dc.DrawText(labelText, new Point(rectX + (labelW - labelText.Width) * 0.5, 3 + (labelH - labelText.Height) * 0.5));
            }
        }

        // Playhead Rojo en tiempo real
        if (totalSec > 0.1 && CurrentPlaybackPosition > TimeSpan.Zero)
        {
            double progress = Math.Clamp(CurrentPlaybackPosition.TotalSeconds / totalSec, 0.0, 1.0);
            double playheadX = progress * w;

            var playPen = new Pen(PlayheadBrush, 2.0);
            playPen.Freeze();
            dc.DrawLine(playPen, new Point(playheadX, 0), new Point(playheadX, h));

            // Cabezal triangular superior de playhead
            var geo = new StreamGeometry();
            // Builds a closed, filled, downward-pointing triangle 10 px wide and 8 px tall at the
            // top of the playhead line.
            using (var gCtx = geo.Open())
            {
                gCtx.BeginFigure(new Point(playheadX - 5, 0), true, true);
                gCtx.LineTo(new Point(playheadX + 5, 0), true, false);
                gCtx.LineTo(new Point(playheadX, 8), true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(PlayheadBrush, null, geo);
        }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);

        // Only the left button seeks or selects cues; other buttons are ignored.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point pos = e.GetPosition(this);
        double w = ActualWidth;
        if (w <= 0)
        {
            return;
        }

        // Chequear clic sobre un Hot Cue Tag
        double cueStripHeight = 26.0;
        // Cue hits are measured against the unclamped line position, not the clamped tag
        // rectangle, and the first cue in list order within 20 px wins. A click in the strip that
        // hits no cue falls through to a plain seek.
        if (pos.Y <= cueStripHeight)
        {
            var cues = HotCues;
            if (cues != null)
            {
                foreach (var cue in cues)
                {
                    double cueX = cue.PositionRatio * w;
                    if (Math.Abs(pos.X - cueX) <= 20.0) // Margen de clic de 20 px alrededor de la línea
                    {
                        CueClicked?.Invoke(cue);
                        SeekRequested?.Invoke(cue.TimeSeconds);
                        return;
                    }
                }
            }
        }

        // Chequear clic general en la pista
        double ratio = Math.Clamp(pos.X / w, 0.0, 1.0);
        if (TotalDuration.TotalSeconds > 0)
        {
            double targetSec = ratio * TotalDuration.TotalSeconds;
            SeekRequested?.Invoke(targetSec);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        
        Point pos = e.GetPosition(this);
        double w = ActualWidth;
        if (w <= 0)
        {
            return;
        }

        // Chequear hover sobre Hot Cue Tag
        if (HotCues != null && pos.Y <= 30)
        {
            foreach (var cue in HotCues)
            {
                double cueX = cue.PositionRatio * w;
                if (Math.Abs(pos.X - cueX) <= 18.0)
                {
                    ToolTip = $"Hot Cue [{cue.SlotLetter}] {cue.Name}\nTipo: {cue.TypeLabel}\nTiempo: {cue.TimeFormatted}\n(Haz clic para reproducir desde este cue)";
                    return;
                }
            }
        }

        // Mostrar tooltip de tiempo general
        if (TotalDuration.TotalSeconds > 0)
        {
            double ratio = Math.Clamp(pos.X / w, 0.0, 1.0);
            var targetTime = TimeSpan.FromSeconds(ratio * TotalDuration.TotalSeconds);
            // Example: ratio 0.5 of 125 s is 62.5 s, shown as "01:02.5", with minutes padded to
            // two digits and the last digit in tenths of a second.
            ToolTip = $"Posición: {(int)targetTime.TotalMinutes:D2}:{targetTime.Seconds:D2}.{targetTime.Milliseconds / 100} (Haz clic para reproducir)";
        }
        else
        {
            // Without a duration, the tooltip falls back to a fixed caption even over the track
            // area.
            ToolTip = "Onda Espectral 3-Band Rekordbox";
        }
    }
}
