/*
 * Plain mutable data for drawing a waveform: one value per band at each time point, and hot-cue
 * markers with their slot, label, time, position and colour.
 */
using System.Windows.Media;

namespace LanriRel.Models;

public class SpectralWaveformPoint
{
    public double TimeSeconds { get; set; }
    public float Low { get; set; }
    public float Mid { get; set; }
    public float High { get; set; }
}

public class VisualHotCue
{
    public int Slot { get; set; }
    public string SlotLetter { get; set; } = "";
    public string Name { get; set; } = "";
    public double TimeSeconds { get; set; }
    public string TimeFormatted { get; set; } = "";
    public double PositionRatio { get; set; }
    public Color Color { get; set; }
    /// <summary>
    /// The brush starts white and is not derived from Color, so code that sets one must also set
    /// the other.
    /// </summary>
    public SolidColorBrush ColorBrush { get; set; } = new(Colors.White);
    public string TypeLabel { get; set; } = "";
}
