using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace LanriRel.Models;

public partial class AudioAuthenticityResult : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _filePath = string.Empty;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _containerFormat = string.Empty;

    /// <summary>
    /// Bitrate en kbps declarado por el archivo.
    /// </summary>
    [ObservableProperty]
    private int _declaredBitrateKbps;

    [ObservableProperty]
    private int? _declaredBitDepth;

    [ObservableProperty]
    private int _sampleRate = 44100;

    [ObservableProperty]
    private TimeSpan _duration = TimeSpan.Zero;

    /// <summary>
    /// Frecuencia de corte espectral detectada en Hz (Ej. 16000 Hz, 19000 Hz).
    /// </summary>
    [ObservableProperty]
    private double _spectralCutoffHz;

    /// <summary>
    /// Rounded to one decimal, so 16537 Hz shows as 16.5.
    /// </summary>
    public double SpectralCutoffKhz => Math.Round(SpectralCutoffHz / 1000.0, 1);

    /// <summary>
    /// Bitrate estimado en kbps derivado algorítmicamente del espectro y corte detectado.
    /// </summary>
    [ObservableProperty]
    private int _estimatedBitrateKbps;

    /// <summary>
    /// Pendiente del filtro brickwall o eliminación de frecuencias superiores (dB/kHz) hacia el espectro nulo.
    /// </summary>
    [ObservableProperty]
    private double _brickwallSlopeDbPerKhz;

    /// <summary>
    /// Caída escalonada (shelf drop) de dB en la frecuencia de corte en relación al plano medio del espectro (ej. -40dB drop).
    /// </summary>
    [ObservableProperty]
    private double _shelfDropDb;

    /// <summary>
    /// Energía general del espectro por encima de la zona dinámica usual de masterización (>18kHz) en dB.
    /// </summary>
    [ObservableProperty]
    private double _highFrequencyEnergyRatioDb;

    /// <summary>
    /// Coeficiente de consistencia de cutoff entre chunks (0.0 a 1.0). 1.0 indica extrema consistencia (cutoff rígido de transcoding).
    /// </summary>
    [ObservableProperty]
    private double _chunkConsistencyScore = 1.0;

    /// <summary>
    /// Firma de la codificación detectada, inferida por el corte y las características fantasma.
    /// </summary>
    [ObservableProperty]
    private string _estimatedCodecOrigin = string.Empty;

    /// <summary>
    /// These are plain properties, so assigning them raises no change notification.
    /// </summary>
    public float[] PsdFrequencies { get; set; }
    public float[] PsdMagnitudesDb { get; set; }

    /// <summary>
    /// Resultado de inflado de profundidad de bit (ej. FLAC/ALAC 16-bit expandidos a 24-bit/32-bit).
    /// </summary>
    [ObservableProperty]
    private int? _actualBitDepth;

    [ObservableProperty]
    private bool _isBitDepthInflated;

    /// <summary>
    /// Detecta si el espectro muestra "espacios espectrales" o lagunas entre armónicos superiores (común en transcodificados neurales o spectral band replication).
    /// </summary>
    [ObservableProperty]
    private bool _hasSpectralHoles;

    /// <summary>
    /// Cantidad de muestras en distorsión digital atascadas al valor máximo (clipping por encima de 0dBFS).
    /// </summary>
    [ObservableProperty]
    private long _clippedSamplesCount;

    /// <summary>
    /// Pico real oversampleado (True Peak) medido en dBFS (orientativo: >= 0dB indica clipping).
    /// </summary>
    [ObservableProperty]
    private double _truePeakDbfs;

    /// <summary>
    /// Diagnóstico/Estado categórico final del auditor de autenticidad.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBadgeColor))]
    [NotifyPropertyChangedFor(nameof(StatusBadgeText))]
    [NotifyPropertyChangedFor(nameof(StatusIcon))]
    [NotifyPropertyChangedFor(nameof(IsEligibleForQuarantineOrDelete))]
    private AuthenticityStatus _status;

    /// <summary>
    /// Confianza matemática del diagnóstico (0.0 a 1.0).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfidencePercent))]
    private double _confidence = 1.0;

    [ObservableProperty]
    private string _verdictText = string.Empty;

    [ObservableProperty]
    private string _details = string.Empty;

    [ObservableProperty]
    private long _fileSizeBytes;

    /// <summary>
    /// Clamped so that a confidence outside 0.0–1.0 still displays within 0%–100%.
    /// </summary>
    public string ConfidencePercent => $"{Math.Clamp(Math.Round(Confidence * 100), 0, 100):0}%";

    /// <summary>
    /// Uses binary megabytes (1024 × 1024 bytes), like WastedStorageMb.
    /// </summary>
    public string FileSizeFormatted => $"{FileSizeBytes / 1024.0 / 1024.0:F2} MB";

    public long WastedStorageBytes
    {
        get
        {
            // Wasted space is counted only for FakeUpscaled; every other status reports 0. The
            // estimated bitrate is floored at 128 kbps, and nothing is counted when that floor
            // reaches the declared bitrate.
            if (Status != AuthenticityStatus.FakeUpscaled) return 0;
            int realKbps = Math.Max(128, EstimatedBitrateKbps);
            if (realKbps >= DeclaredBitrateKbps) return 0;

            // Calculamos en bytes
            double durationSecs = Duration.TotalSeconds > 0 ? Duration.TotalSeconds : 240.0;
            // For example, declared 320 kbps, estimated 96 kbps (raised to 128), unknown duration
            // (taken as 240 s) and unknown size: required is 16000 × 240 = 3,840,000 bytes and
            // declared is 40000 × 240 = 9,600,000 bytes, so 5,760,000 bytes (about 5.5 MB) are
            // wasted.
            long requiredRealBytes = (long)((realKbps * 1000.0 / 8.0) * durationSecs);
            // The real file size wins when known. The declared bitrate is used only when the size
            // is 0 or negative.
            long declaredBytes = FileSizeBytes > 0 ? FileSizeBytes : (long)((DeclaredBitrateKbps * 1000.0 / 8.0) * durationSecs);
            
            // Clamped at 0 for files that are smaller than the bitrate estimate implies.
            return Math.Max(0, declaredBytes - requiredRealBytes);
        }
    }

    public double WastedStorageMb => Math.Round(WastedStorageBytes / 1024.0 / 1024.0, 1);

    /// <summary>
    /// Status raises change notification for this property, so the UI refreshes it whenever the
    /// verdict changes.
    /// </summary>
    public bool IsEligibleForQuarantineOrDelete => Status == AuthenticityStatus.FakeUpscaled || Status == AuthenticityStatus.CorruptOrHeavyClipping;

    /// <summary>
    /// The default arm covers every status not listed, such as a result still pending.
    /// </summary>
    public string StatusBadgeColor => Status switch
    {
        AuthenticityStatus.VerifiedReal => "#10B981", // Esmeralda
        AuthenticityStatus.DarkMasterAnalog => "#F59E0B", // Ámbar
        AuthenticityStatus.FakeUpscaled => "#EF4444", // Rojo
        AuthenticityStatus.CorruptOrHeavyClipping => "#8B5CF6", // Violeta
        AuthenticityStatus.SuspiciousOrInconclusive => "#0284C7", // Azul
        _ => "#6B7280" // Gris
    };

    public string StatusBadgeText => Status switch
    {
        AuthenticityStatus.VerifiedReal => "VERIFICADO",
        AuthenticityStatus.DarkMasterAnalog => "MASTER OSCURO",
        AuthenticityStatus.FakeUpscaled => "FAKE / INFLADO",
        AuthenticityStatus.CorruptOrHeavyClipping => "CORRUPTO / CLIP",
        AuthenticityStatus.SuspiciousOrInconclusive => "SOSPECHOSO / INCONCLUSO",
        _ => "PENDIENTE"
    };

    public string StatusIcon => Status switch
    {
        AuthenticityStatus.VerifiedReal => "🟢",
        AuthenticityStatus.DarkMasterAnalog => "🟡",
        AuthenticityStatus.FakeUpscaled => "🔴",
        AuthenticityStatus.CorruptOrHeavyClipping => "🟣",
        AuthenticityStatus.SuspiciousOrInconclusive => "❓",
        _ => "⚪"
    };
}
