/*
 * Judges whether an audio file's high-frequency spectrum fits its container and declared bitrate,
 * and separately checks 24-bit WAV PCM for low bytes that are all zero. Analyze builds a
 * 96th-percentile envelope over the per-chunk PSD curves and measures its 2–8 kHz power as a
 * shared reference. It runs AnalyzeSingleCurve on each chunk and on the envelope. The envelope's
 * cutoff, slope and drop drive the verdict, while the chunks only feed a consensus ratio. A
 * first-match decision chain sets status, confidence and message, and DetectSpectralHoles can then
 * downgrade a verified result. Every helper measures bands through BandPowerDb, and the WAV byte
 * check reads the file on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanriRel.Models;

namespace LanriRel.Helpers
{
    /// <summary>
    /// Helper estático puro para procesar la topografía de la curva espectral (PSD).
    /// Permite responder a preguntas críticas de un DJ profesional y auditor:
    /// ¿Mi archivo es real lossless (WAV/FLAC) o es una conversión ladrillo low-res (MP3 falso)?
    /// ¿El bitrate real coincide con el estampado en la etiqueta o es un archivo trampa?
    /// Filtra valles de ruido subterráneo para seleccionar exclusivamente el segmento
    /// musical activo y detecta huecos espectrales en alta frecuencia.
    /// </summary>
    public static class AuthenticitySpectralAnalyzer
    {
        public const int DefaultFftSize = 4096;
        /// <summary>
        /// FftExponent is the base-2 logarithm of DefaultFftSize, since 2^12 = 4096.
        /// </summary>
        public const int FftExponent = 12;

        /// <summary>
        /// Calcula la potencia del espectro en Decibelios (dB) sumando la energía lineal
        /// de todas las componentes en un rango de frecuencias específico.
        /// </summary>
        public static double BandPowerDb(float[] freqs, float[] psdDb, double minFreq, double maxFreq)
        {
            // Bounds are inclusive, so a bin lying exactly on a shared edge counts in both of the
            // adjacent windows that callers compare.
            double totalPower = 0.0;
            int count = 0;

            for (int i = 0; i < freqs.Length; i++)
            {
                if (freqs[i] >= minFreq && freqs[i] <= maxFreq)
                {
                    // Clamping turns -Infinity (a silent bin) into a finite -130 dB and caps any
                    // single bin at 10 dB.
                    double val = Math.Clamp(psdDb[i], -130.0, 10.0);
                    // Powers are summed in linear units, not averaged in dB. For example, two bins
                    // at -3 dB give about 0.501 + 0.501 ≈ 1.0, which is about 0 dB.
                    totalPower += Math.Pow(10.0, val / 10.0);
                    count++;
                }
            }

            // An empty range, or a single bin at the -130 dB clamp (1e-13), returns a -120 dB
            // floor so callers always get a finite number.
            if (count == 0 || totalPower <= 1e-13) return -120.0;
            return 10.0 * Math.Log10(totalPower);
        }

        /// <summary>
        /// Analiza un archivo de audio integrando múltiples señales técnicas:
        /// <list type="bullet">
        ///   <item>Detección de muros de compresión ladrillo (Brickwall).</item>
        ///   <item>Inspección de coherencia de formato lossless (WAV/FLAC/AIFF) vs lossy.</item>
        ///   <item>Detección de caídas analógicas suaves (máster oscuro).</item>
        ///   <item>Detección de huecos espectrales en alta frecuencia.</item>
        /// </list>
        /// </summary>
        public static SpectralAnalysisReport Analyze(List<float[]> chunkPsdCurves, float[] freqs, int sampleRate,
            string containerFormat, int declaredBitrateKbps, int? declaredBitDepth, TimeSpan duration,
            bool isBitDepthInflated, long clippedSamplesCount, double truePeakDbfs)
        {
            // When the sample rate is not positive, a 44.1 kHz file is assumed.
            double nyquist = sampleRate > 0 ? sampleRate / 2.0 : 22050.0;
            // Matching is exact and case-sensitive, so "wav" or "Flac" counts as not lossless.
            bool isContainerLossless = containerFormat == "WAV" || containerFormat == "FLAC" || containerFormat == "AIFF"
                                    || containerFormat == "AIF" || containerFormat == "ALAC";

            // With no curves or no frequency axis, a zeroed report is returned with status
            // CorruptOrHeavyClipping and empty curve arrays.
            if (chunkPsdCurves == null || chunkPsdCurves.Count == 0 || freqs == null || freqs.Length == 0)
            {
                return new SpectralAnalysisReport(
                    0, 0, 0, -100, 0.0, 0, 0.0, AuthenticityStatus.CorruptOrHeavyClipping,
                    "Ilegible", "No se pudieron extraer tramas espectrales válidas.", Array.Empty<float>(), Array.Empty<float>(), false);
            }

            // Each chunk curve is indexed in parallel with freqs and must have at least nBins
            // entries.
            int nBins = freqs.Length;

            // Curva envolvente global P96
            float[] globalPsd = new float[nBins];
            for (int bin = 0; bin < nBins; bin++)
            {
                var vals = new List<float>();
                foreach (var curve in chunkPsdCurves)
                {
                    vals.Add(curve[bin]);
                }
                vals.Sort();
                // This picks the 96th-percentile value per bin. With 10 chunks, Round(9.6) = 10 is
                // clamped to index 9, the maximum. With 50 chunks, index 48 is the second-highest
                // value.
                int idx = (int)Math.Clamp(Math.Round(vals.Count * 0.96), 0.0, vals.Count - 1.0);
                globalPsd[bin] = vals[idx];
            }

            // The envelope's mid-band power is the loudness reference that each chunk analysis and
            // the hole detector measure against.
            double midBandDb = BandPowerDb(freqs, globalPsd, 2000.0, 8000.0);

            var activeMetrics = new List<ChunkSpectralMetric>();
            foreach (var curve in chunkPsdCurves)
            {
                var metric = AnalyzeSingleCurve(curve, freqs, sampleRate, midBandDb, nyquist);
                // A chunk is inactive only if it is empty or its own 2–8 kHz power is below -60
                // dB, so silent passages do not dilute the consensus.
                if (metric.IsActiveMusicalSegment)
                {
                    activeMetrics.Add(metric);
                }
            }

            // The verdict uses the envelope's metrics rather than any single chunk's, so the
            // loudest high-frequency content sets the cutoff.
            var globalMetric = AnalyzeSingleCurve(globalPsd, freqs, sampleRate, midBandDb, nyquist);
            double muralCutoffHz = globalMetric.CutoffHz;
            double pendienteDbPerKhz = globalMetric.SlopeDbPerKhz;
            double shelfDropDb = globalMetric.ShelfDropDb;
            bool hasBrickwall = globalMetric.HasBrickwallCliff;

            double cutoffKhz = Math.Round(muralCutoffHz / 1000.0, 1);

            // With fewer than two active chunks, consensus stays at 1.0 and gives full weight in
            // the confidence formulas.
            double consensus = 1.0;
            if (activeMetrics.Count >= 2)
            {
                int matching = activeMetrics.Count(m => Math.Abs(m.CutoffHz - muralCutoffHz) <= 900.0);
                // This is the share of active chunks whose cutoff lies within 900 Hz of the
                // envelope cutoff. For example, 7 of 10 matching gives 0.7.
                consensus = Math.Round((double)matching / activeMetrics.Count, 2);
            }

            double p16_20k = BandPowerDb(freqs, globalPsd, 16000.0, nyquist);
            // This is the power from 16 kHz to Nyquist minus the mid-band power. It is usually
            // negative, and it becomes more negative as the top octave gets darker.
            double p96Crest = Math.Round(p16_20k - midBandDb, 1);

            int estimatedBitrate;
            string estimatedEncoding;

            if (hasBrickwall)
            {
                // A brickwall cutoff is mapped to a typical lossy bitrate by frequency tier, e.g.
                // a wall at 16,000 Hz falls into the 128 kbps tier.
                if (muralCutoffHz <= 16400.0)
                {
                    estimatedBitrate = 128;
                    estimatedEncoding = "MP3 / AAC ~128 kbps";
                }
                else if (muralCutoffHz <= 17800.0)
                {
                    estimatedBitrate = 160;
                    estimatedEncoding = "MP3 ~160 kbps";
                }
                else if (muralCutoffHz <= 19300.0)
                {
                    estimatedBitrate = 192;
                    estimatedEncoding = "MP3 ~192 kbps";
                }
                else if (muralCutoffHz <= 20400.0)
                {
                    estimatedBitrate = 256;
                    estimatedEncoding = "MP3 ~256 kbps";
                }
                else
                {
                    estimatedBitrate = 320;
                    estimatedEncoding = "MP3 ~320 kbps";
                }
            }
            else if (muralCutoffHz >= nyquist - 1500.0)
            {
                // The value 1411 is the CD PCM rate: 44,100 × 16 bits × 2 channels ≈ 1411 kbps.
                estimatedBitrate = isContainerLossless ? 1411 : 320;
                estimatedEncoding = isContainerLossless ? "Lossless Legítimo" : "MP3/AAC 320 kbps";
            }
            else if (muralCutoffHz >= 17000.0)
            {
                estimatedBitrate = isContainerLossless ? 1411 : 320;
                estimatedEncoding = "Master Analógico Oscuro";
            }
            else
            {
                // This covers no wall and content ending below 17 kHz.
                estimatedBitrate = 192;
                estimatedEncoding = "Audio Banda Estrecha";
            }

            // Árbol de decisión unificado maestro
            AuthenticityStatus status;
            double confidence;
            string msg;

            // The first matching branch wins, so order matters. Bit-depth inflation overrides
            // every spectral finding with a fixed 0.99 confidence.
            if (isBitDepthInflated)
            {
                status = AuthenticityStatus.FakeUpscaled;
                confidence = 0.99;
                msg = "24-BIT INFLADO: Padding artificial de ceros (LSB 0x00) a partir de máster de 16-bit.";
            }
            else if (isContainerLossless && hasBrickwall && cutoffKhz <= 14.0)
            {
                status = AuthenticityStatus.FakeUpscaled;
                // Confidence grows with consensus inside fixed bounds. A consensus of 1.0 gives
                // 0.98, and 0.5 gives 0.94.
                confidence = Math.Clamp(0.9 + consensus * 0.08, 0.8, 0.99);
                msg = $"FALSO LOSSLESS: Transcodificado desde rip ultra-bajo (~64-96 kbps). " +
                      $"Muro en {cutoffKhz:0.0} kHz ({pendienteDbPerKhz:0.0} dB/kHz, caída {shelfDropDb:0.0} dB).";
            }
            else if (isContainerLossless && hasBrickwall && cutoffKhz <= 16.5)
            {
                status = AuthenticityStatus.FakeUpscaled;
                // A consensus of 1.0 gives exactly the 0.98 upper clamp, and 0.2 gives 0.90.
                confidence = Math.Clamp(0.88 + consensus * 0.1, 0.75, 0.98);
                msg = $"FALSO LOSSLESS: Transcodificado desde rip de baja calidad (~128 kbps). " +
                      $"Muro en {cutoffKhz:0.0} kHz ({pendienteDbPerKhz:0.0} dB/kHz, caída {shelfDropDb:0.0} dB).";
            }
            else if (isContainerLossless && hasBrickwall && cutoffKhz <= 17.8)
            {
                status = AuthenticityStatus.FakeUpscaled;
                confidence = Math.Clamp(0.85 + consensus * 0.1, 0.72, 0.96);
                msg = $"FALSO LOSSLESS: Transcodificado desde fuente de ~160 kbps. " +
                      $"Muro espectral en {cutoffKhz:0.0} kHz ({pendienteDbPerKhz:0.0} dB/kHz).";
            }
            else if (isContainerLossless && hasBrickwall && cutoffKhz <= 19.3)
            {
                status = AuthenticityStatus.FakeUpscaled;
                confidence = Math.Clamp(0.82 + consensus * 0.1, 0.7, 0.95);
                msg = $"FALSO LOSSLESS: Transcodificado desde MP3 de ~192 kbps. " +
                      $"Muro espectral en {cutoffKhz:0.0} kHz ({pendienteDbPerKhz:0.0} dB/kHz).";
            }
            else if (isContainerLossless && hasBrickwall && cutoffKhz <= 20.5 && (pendienteDbPerKhz >= 15.0 || shelfDropDb >= 20.0))
            {
                // At this highest lossless tier a wall alone is not enough: the slope must reach
                // 15 dB/kHz or the drop must reach 20 dB.
                status = AuthenticityStatus.FakeUpscaled;
                confidence = Math.Clamp(0.78 + consensus * 0.1, 0.65, 0.92);
                msg = $"FALSO LOSSLESS: Transcodificado desde MP3 de ~256-320 kbps. " +
                      $"Corte ladrillo en {cutoffKhz:0.0} kHz ({pendienteDbPerKhz:0.0} dB/kHz).";
            }
            else if (declaredBitrateKbps >= 160 && hasBrickwall && cutoffKhz <= 14.0)
            {
                // These MP3 branches test the declared bitrate rather than the container. The tier
                // checks are looser at low cutoffs, so any declared 160 kbps or more is suspect
                // when the wall is at 14 kHz or below.
                status = AuthenticityStatus.FakeUpscaled;
                confidence = Math.Clamp(0.9 + consensus * 0.08, 0.8, 0.99);
                msg = $"MP3 INFLADO: Archivo de ~64-96 kbps guardado como {declaredBitrateKbps} kbps. " +
                      $"Corte en {cutoffKhz:0.0} kHz ({pendienteDbPerKhz:0.0} dB/kHz).";
            }
            else if (declaredBitrateKbps >= 256 && hasBrickwall && cutoffKhz <= 16.5)
            {
                status = AuthenticityStatus.FakeUpscaled;
                confidence = Math.Clamp(0.88 + consensus * 0.1, 0.75, 0.98);
                msg = $"MP3 INFLADO: Archivo de ~128 kbps guardado como {declaredBitrateKbps} kbps. " +
                      $"Corte en {cutoffKhz:0.0} kHz ({pendienteDbPerKhz:0.0} dB/kHz).";
            }
            else if (declaredBitrateKbps >= 300 && hasBrickwall && cutoffKhz <= 17.8)
            {
                status = AuthenticityStatus.FakeUpscaled;
                confidence = Math.Clamp(0.85 + consensus * 0.1, 0.72, 0.96);
                msg = $"MP3 INFLADO: Archivo de ~160 kbps guardado como {declaredBitrateKbps} kbps. " +
                      $"Corte en {cutoffKhz:0.0} kHz.";
            }
            else if (declaredBitrateKbps >= 300 && hasBrickwall && cutoffKhz <= 19.3)
            {
                status = AuthenticityStatus.FakeUpscaled;
                confidence = Math.Clamp(0.8 + consensus * 0.1, 0.68, 0.94);
                msg = $"MP3 INFLADO: Archivo de ~192 kbps guardado como {declaredBitrateKbps} kbps. " +
                      $"Muro espectral en {cutoffKhz:0.0} kHz.";
            }
            else if (!hasBrickwall && cutoffKhz >= 17.0 && cutoffKhz <= 20.5 && pendienteDbPerKhz < 16.0)
            {
                // This branch needs a gentle roll-off between 17 and 20.5 kHz with no wall, and it
                // is checked before the lossless and bitrate confirmations.
                status = AuthenticityStatus.DarkMasterAnalog;
                confidence = 0.88;
                msg = $"MASTER OSCURO: Caída suave analógica en {cutoffKhz:0.0} kHz sin muro de compresión (pendiente {pendienteDbPerKhz:0.0} dB/kHz).";
            }
            else if (isContainerLossless && cutoffKhz >= 20.0 && !hasBrickwall)
            {
                status = AuthenticityStatus.VerifiedReal;
                confidence = 0.95;
                msg = $"LOSSLESS AUTÉNTICO: Espectro completo hasta {cutoffKhz:0.0} kHz sin artefactos ni cortes de compresión.";
            }
            else if (declaredBitrateKbps >= 256 && cutoffKhz >= 19.8 && !hasBrickwall)
            {
                // A lossy file declared at 256 kbps or more is confirmed when content reaches 19.8
                // kHz without a wall.
                status = AuthenticityStatus.VerifiedReal;
                confidence = 0.92;
                msg = $"BITRATE REAL ({declaredBitrateKbps} kbps): Espectro limpio y armónicos coherentes hasta {cutoffKhz:0.0} kHz.";
            }
            else if (Math.Abs(declaredBitrateKbps - estimatedBitrate) <= 32 && cutoffKhz >= 16.0)
            {
                // The declared and estimated bitrates must agree within 32 kbps, e.g. 320 declared
                // against 320 estimated, and the cutoff must be at least 16 kHz.
                status = AuthenticityStatus.VerifiedReal;
                confidence = 0.88;
                msg = $"BITRATE COHERENTE: Coincide con {declaredBitrateKbps} kbps declarado (corte en {cutoffKhz:0.0} kHz).";
            }
            else if (duration.TotalSeconds < 4.0 || consensus < 0.4)
            {
                // A consensus below 0.4 can only happen with at least two active chunks, because
                // otherwise consensus stays 1.0.
                status = AuthenticityStatus.SuspiciousOrInconclusive;
                confidence = 0.55;
                msg = $"SOSPECHOSO / INCONCLUSO: Muestra corta o dinámica baja (corte en {cutoffKhz:0.0} kHz, pendiente {pendienteDbPerKhz:0.0} dB/kHz). No se puede garantizar transcodificación.";
            }
            else
            {
                // This fallback still reports VerifiedReal but with lower confidence, and it
                // quotes the estimate from the bitrate table.
                status = AuthenticityStatus.VerifiedReal;
                confidence = 0.80;
                msg = $"Verificado ({estimatedBitrate} kbps real estimado, corte en {cutoffKhz:0.0} kHz).";
            }

            // Detección de huecos espectrales en alta frecuencia
            bool hasSpectralHoles = DetectSpectralHoles(freqs, globalPsd, midBandDb, nyquist);
            // Holes only downgrade a VerifiedReal result, and only for lossless containers or
            // declared bitrates of 256 kbps or more. Every other status is kept.
            if (hasSpectralHoles && status == AuthenticityStatus.VerifiedReal)
            {
                if (isContainerLossless || declaredBitrateKbps >= 256)
                {
                    status = AuthenticityStatus.SuspiciousOrInconclusive;
                    confidence = 0.68;
                    msg = $"HUECOS ESPECTRALES: Se detectaron vacíos de cuantización en alta frecuencia ({cutoffKhz:0.0} kHz) impropios de un máster limpio.";
                }
            }

            // The cutoff is returned unrounded in Hz, while the slope and drop are rounded to one
            // decimal.
            return new SpectralAnalysisReport(
                muralCutoffHz,
                Math.Round(pendienteDbPerKhz, 1),
                Math.Round(shelfDropDb, 1),
                p96Crest,
                consensus,
                estimatedBitrate,
                confidence,
                status,
                estimatedEncoding,
                msg,
                freqs,
                globalPsd,
                hasSpectralHoles);
        }

        private static ChunkSpectralMetric AnalyzeSingleCurve(float[] psdCurve, float[] freqs, int sampleRate, double midBandPowerDb, double nyquist)
        {
            // Empty curves come back as inactive with a -100 dB energy, so Analyze leaves them
            // out.
            if (psdCurve == null || psdCurve.Length == 0)
            {
                return new ChunkSpectralMetric(0.0, 0.0, 0.0, -100.0, false, false);
            }

            double chunkEnergyDb = BandPowerDb(freqs, psdCurve, 2000.0, 8000.0);
            // A chunk whose 2–8 kHz power is below -60 dB is treated as silence and skipped before
            // any cutoff search.
            if (chunkEnergyDb < -60.0)
            {
                return new ChunkSpectralMetric(0.0, 0.0, 0.0, chunkEnergyDb, false, false);
            }

            // If no drop qualifies, the cutoff stays at Nyquist.
            double maxDropDb = 0.0;
            double bestCutoffHz = nyquist;
            double bestSlope = 0.0;
            double stepHz = 250.0;
            double windowWidthHz = 1000.0;

            // Adjacent 1 kHz windows slide from 9.5 kHz in 250 Hz steps. At 44.1 kHz the last test
            // point is 21,000 Hz, because 21,250 would pass Nyquist minus 1000.
            for (double f = 9500.0; f <= nyquist - windowWidthHz; f += stepHz)
            {
                double pBelow = BandPowerDb(freqs, psdCurve, f - windowWidthHz, f);
                double pAbove = BandPowerDb(freqs, psdCurve, f, f + windowWidthHz);

                // Solo analizamos ventanas sobre el piso de ruido activo de la canción (a menos de 48 dB de la banda media)
                if (pBelow > chunkEnergyDb - 48.0 && pBelow > -85.0)
                {
                    // The drop only counts when the lower window holds real content: within 48 dB
                    // of this chunk's mid band and above -85 dB.
                    double drop = pBelow - pAbove;
                    // Because the window is exactly 1 kHz wide, the slope in dB/kHz equals the
                    // drop.
                    double slopeDbPerKhz = drop / (windowWidthHz / 1000.0);

                    if (drop > maxDropDb)
                    {
                        maxDropDb = drop;
                        bestCutoffHz = f;
                        bestSlope = slopeDbPerKhz;
                    }
                }
            }

            // When no sharp edge of 14 dB or more was found, a second pass looks for a 1 kHz
            // reference band followed by a 2 kHz band at or below -70 dB. This catches cutoffs
            // where the energy fades across more than one window.
            if (maxDropDb < 14.0)
            {
                double searchBandWidth = 2000.0;
                double stepC = 250.0;
                for (double f = 14000.0; f <= nyquist - searchBandWidth; f += stepC)
                {
                    double bandRef = BandPowerDb(freqs, psdCurve, f - 1000.0, f);
                    double bandSearch = BandPowerDb(freqs, psdCurve, f, f + searchBandWidth);
                    if (bandRef > chunkEnergyDb - 48.0 && bandRef > -85.0 && bandSearch <= -70.0)
                    {
                        double gap = bandRef - bandSearch;
                        if (gap >= 20.0 && gap > maxDropDb)
                        {
                            maxDropDb = gap;
                            bestCutoffHz = f;
                            // The gap is spread over the 2 kHz search band, so the slope is half
                            // the gap.
                            bestSlope = gap / 2.0;
                        }
                    }
                }
            }

            const double minWallDropDb = 14.0;
            // A wall needs a drop of at least 14 dB and a position at least 400 Hz below Nyquist.
            // The second condition also excludes the default cutoff when nothing was found.
            if (maxDropDb >= minWallDropDb && bestCutoffHz <= nyquist - 400.0)
            {
                return new ChunkSpectralMetric(bestCutoffHz, Math.Round(bestSlope, 1), Math.Round(maxDropDb, 1), chunkEnergyDb, true, true);
            }

            // With no wall, the largest drop seen is still reported as the shelf drop.
            double fallback = Math.Max(0.0, maxDropDb);
            bool found = false;
            double resCutoff = nyquist;
            // This walks down from Nyquist in 250 Hz bands until one holds energy within 35 dB of
            // the mid band. For example, a mid band of -20 dB needs a band at -55 dB or more.
            for (double f = nyquist; f >= 12000.0; f -= stepHz)
            {
                // The lower edge never goes below 10 kHz, so the last band tested, ending at 12
                // kHz, spans 10–12 kHz.
                double pLocal = BandPowerDb(freqs, psdCurve, Math.Max(10000.0, f - stepHz), f);
                if (pLocal >= chunkEnergyDb - 35.0)
                {
                    resCutoff = f;
                    found = true;
                    break;
                }
            }

            // If no band near the top qualifies, the cutoff defaults to 10 kHz. In both cases the
            // chunk is marked active, because it passed the energy gate.
            double actualCutoff = found ? resCutoff : 10000.0;
            return new ChunkSpectralMetric(actualCutoff, Math.Round(bestSlope, 1), Math.Round(fallback, 1), chunkEnergyDb, false, true);
        }

        private static bool DetectSpectralHoles(float[] freqs, float[] psdCurve, double midBandDb, double nyquist)
        {
            if (freqs == null || psdCurve == null || freqs.Length == 0) return false;

            // Holes are searched no higher than 19.5 kHz and no closer than 1 kHz to Nyquist, so
            // the upper flank always fits under Nyquist.
            double endHole = Math.Min(19500.0, nyquist - 1000.0);
            double stepStart = 500.0;
            // Each step tests a 500 Hz band, flanked by 500 Hz bands below and above, in 500 Hz
            // steps starting at 13.5 kHz.
            for (double fStart = 13500.0; fStart <= endHole; fStart += stepStart)
            {
                double pLow = BandPowerDb(freqs, psdCurve, fStart - 500.0, fStart);
                double pHole = BandPowerDb(freqs, psdCurve, fStart, fStart + 500.0);
                double pHigh = BandPowerDb(freqs, psdCurve, fStart + 500.0, fStart + 1000.0);

                // Both flanks must carry audible content: above -78 dB and within 48 dB of the
                // envelope's mid band.
                if (pLow > -78.0 && pHigh > -78.0 && pLow > midBandDb - 48.0 && pHigh > midBandDb - 48.0)
                {
                    // A hole is a band at least 22 dB below both flanks. The first one found ends
                    // the search.
                    if (pLow - pHole >= 22.0 && pHigh - pHole >= 22.0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Escanea los datos PCM brutos de un contenedor WAV para detectar
        /// si el padding de 24-bits proviene de un origen de 16-bits (productor falsea el 24-bit
        /// añadiendo 8 ceros en los últimos 8 LSB de cada muestra, creando LSB = 0x00).
        /// </summary>
        public static bool CheckIs24BitInflatedFrom16Bit(string filePath)
        {
            // Any I/O or parsing exception falls through to the catch and gives false.
            try
            {
                using var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                // Files under 1000 bytes are rejected before any parsing.
                if (fs.Length < 1000) return false;

                // leaveOpen is true, so disposing the reader does not close the stream. The ASCII
                // encoding makes ReadChars return one char per byte for the four-character IDs.
                using var reader = new System.IO.BinaryReader(fs, Encoding.ASCII, true);
                var riff = new string(reader.ReadChars(4));
                if (riff != "RIFF") return false;
                // This skips the RIFF size field, because chunk walking relies on the real stream
                // length instead.
                reader.ReadUInt32();
                var wave = new string(reader.ReadChars(4));
                if (wave != "WAVE") return false;

                long dataOffset = -1;
                long dataSize = 0;
                bool isPCM24 = false;

                // Each chunk has a 4-byte ID and a little-endian 4-byte size. The loop needs at
                // least 8 bytes left to read a header.
                while (fs.Position <= fs.Length - 8)
                {
                    string chunkId = new string(reader.ReadChars(4));
                    uint chunkSize = reader.ReadUInt32();
                    // Reject chunk sizes exceeding remaining file length before computing next position
                    if (chunkSize > (ulong)(fs.Length - fs.Position)) return false;
                    // RIFF chunks are word-aligned, so an odd size is followed by one pad byte.
                    long nextPos = fs.Position + chunkSize + (chunkSize & 1);

                    if (chunkId == "fmt ")
                    {
                        if (chunkSize >= 16)
                        {
                            // WAVEFORMATEX layout: tag(2)+channels(2)+samplerate(4)+byterate(4)+blockalign(2)+bits(2)
                            ushort tag = reader.ReadUInt16();
                            ushort channels = reader.ReadUInt16();
                            reader.ReadUInt32(); // sample rate
                            reader.ReadUInt32(); // byte rate
                            ushort blockAlign = reader.ReadUInt16();
                            ushort bits = reader.ReadUInt16();

                            bool isPcm = tag == 1;
                            // WAVEFORMATEXTENSIBLE (tag 0xFFFE) debe leer BitsPerSample principal
                            // y SubFormat en offset 24 para validar KSDATAFORMAT_SUBTYPE_PCM
                            if (tag == 0xFFFE && chunkSize >= 40)
                            {
                                ushort cbSize = reader.ReadUInt16();     // cbSize (2 bytes)
                                reader.ReadUInt16();                      // wValidBitsPerSample (2 bytes)
                                reader.ReadUInt32();                      // dwChannelMask (4 bytes)
                                var subFmt = new Guid(reader.ReadBytes(16)); // SubFormat (16 bytes)
                                // PCM SubFormat GUID: {00000001-0000-0010-8000-00aa00389b71}
                                isPcm = cbSize >= 22 && subFmt == new Guid("00000001-0000-0010-8000-00aa00389b71");
                            }
                            // 24-bit PCM also needs a block align of 3 bytes per channel, e.g. 6
                            // for stereo. That is what allows samples to be read as 3-byte groups.
                            isPCM24 = isPcm && bits == 24 && channels > 0 && blockAlign == channels * 3;
                        }
                    }
                    else if (chunkId == "data")
                    {
                        // The data offset points just past the size field, at the first sample
                        // byte.
                        dataOffset = fs.Position;
                        dataSize = chunkSize;
                    }

                    // The walk stops once both chunks are known. If "data" comes before "fmt ",
                    // the walk continues past it.
                    if (isPCM24 && dataOffset != -1) break;
                    if (nextPos > fs.Length) break;
                    fs.Seek(nextPos, System.IO.SeekOrigin.Begin);
                }

                if (!isPCM24 || dataOffset == -1 || dataSize < 300) return false;

                // Sampling starts 40% into the data so intros and silence are avoided. The offset
                // is rounded down to a 3-byte boundary, e.g. 1000 → 400 → 399.
                long sampleByteOffset = (long)(dataSize * 0.4);
                sampleByteOffset -= sampleByteOffset % 3;

                fs.Seek(dataOffset + sampleByteOffset, System.IO.SeekOrigin.Begin);
                // At most 90,000 bytes are read, which is 30,000 samples across all channels.
                int readCount = (int)Math.Min(dataSize - sampleByteOffset, 90000);
                var buffer = new byte[readCount];
                int bytesRead = fs.Read(buffer, 0, readCount);
                // This count uses the bytes actually read, so a short read reduces the sample
                // count. Under 500 samples gives no verdict.
                int totalSamples = bytesRead / 3;
                if (totalSamples < 500) return false;

                int nonZeroSamples = 0;
                int lsbZeroOnly = 0;

                for (int s = 0; s < totalSamples; s++)
                {
                    byte b0 = buffer[s * 3];
                    byte b1 = buffer[s * 3 + 1];
                    byte b2 = buffer[s * 3 + 2];

                    // All-zero samples are digital silence and are left out of both counts.
                    if (b0 != 0 || b1 != 0 || b2 != 0)
                    {
                        nonZeroSamples++;
                        // Samples are little-endian, so b0 is the least significant byte.
                        if (b0 == 0) lsbZeroOnly++;
                    }
                }

                if (nonZeroSamples >= 300)
                {
                    // At least 300 nonzero samples are required, and 99% of them must have a zero
                    // low byte. For example, 995 of 1000 gives 0.995 and returns true.
                    return (double)lsbZeroOnly / nonZeroSamples >= 0.99;
                }
            }
            catch { }
            return false;
        }
    }
}
