using NAudio.Wave;

namespace LanriRel.Helpers;

/// <summary>
/// Picks a decoder by file type: WAV, AIFF and MP3 through NAudio, Ogg Vorbis through
/// VorbisWaveStream, everything else through Media Foundation (Windows).
/// </summary>
public static class AudioStreamFactory
{
    public static WaveStream Open(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".wav" => new WaveFileReader(path),
        ".aif" or ".aiff" => new AiffFileReader(path),
        ".mp3" => new Mp3FileReaderBase(path, format => new AcmMp3FrameDecompressor(format)),
        ".ogg" => new VorbisWaveStream(path),
        _ => new MediaFoundationReader(path)
    };
}
