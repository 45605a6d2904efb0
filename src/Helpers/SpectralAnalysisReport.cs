/*
 * Positional records that carry spectral-analysis results: metrics for each chunk, and an overall
 * report with cutoff, slope, bitrate estimate, verdict and PSD arrays.
 */
using System.Runtime.CompilerServices;

namespace LanriRel.Helpers
{
    public record ChunkSpectralMetric(double CutoffHz, double SlopeDbPerKhz, double ShelfDropDb, double MidBandDb, bool HasBrickwallCliff, bool IsActiveMusicalSegment);

    /// <summary>
    /// Record equality compares the two arrays by reference, not by contents; HasSpectralHoles is
    /// false when a caller leaves it out.
    /// </summary>
    public record SpectralAnalysisReport(double SpectralCutoffHz, double BrickwallSlopeDbPerKhz, double ShelfDropDb, double HighFrequencyEnergyRatioDb, double ChunkConsistencyScore, int EstimatedBitrateKbps, double Confidence, Models.AuthenticityStatus Status, string EstimatedCodecOrigin, string VerdictText, float[] PsdFrequencies, float[] PsdMagnitudesDb, bool HasSpectralHoles = false);
}
