/*
 * Presents an Ogg Vorbis file to NAudio as a seekable stream of 32-bit float samples, as bytes
 * through WaveStream or as floats through ISampleProvider. The constructor checks the format and
 * duration and rejects chained streams. It also scans every Ogg page once to decide whether native
 * decoder seeks may be used; without that, seeking decodes forward from the start. Position and
 * Length are in bytes, and one lock covers all decoding and position changes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NVorbis;

namespace LanriRel.Helpers;


internal sealed class VorbisWaveStream : WaveStream, ISampleProvider
{
    /// <summary>
    /// Lookup table for the page checksum that ReadNativeSeekRange verifies.
    /// </summary>
    private static readonly uint[] CrcTable = CreateCrcTable();
    private readonly FileStream _input;
    /// <summary>
    /// Byte positions between which native seeking is allowed. It is null when the page scan
    /// rejected the file.
    /// </summary>
    private readonly (long First, long Last)? _nativeSeekRange;
    /// <summary>
    /// Guards _decoder, _position and _disposed. Position, ReadSamples and Dispose take it.
    /// </summary>
    private readonly object _decoderGate = new();
    private VorbisReader _decoder;
    private readonly WaveFormat _format;
    private readonly long _length;
    /// <summary>
    /// Maps each output channel to its source channel within a frame. It is null for layouts that
    /// need no reordering.
    /// </summary>
    private readonly int[]? _waveChannelOrder;
    private long _position;
    private bool _disposed;

    internal VorbisWaveStream(string path)
    {
        // The file stays open for the object's whole life. ResetDecoder rewinds this same stream,
        // and Dispose closes it after the decoder.
        _input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            _decoder = CreateDecoder();
            int channels = _decoder.Channels, rate = _decoder.SampleRate;
            // Rejects channel counts outside 1..255 and non-positive rates. It also rejects
            // formats whose byte rate (rate × channels × 4) would not fit in an int.
            if (channels is < 1 or > 255 || rate < 1 || (long)rate * channels * 4 > int.MaxValue)
                throw new InvalidDataException("Invalid Vorbis audio format.");
            _format = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
            // Output channel c takes source channel order[c], so a three-channel frame [a, b, c]
            // becomes [a, c, b].
            _waveChannelOrder = channels switch
            {
                3 => [0, 2, 1],
                5 => [0, 2, 1, 3, 4],
                6 => [0, 2, 1, 5, 3, 4],
                7 => [0, 2, 1, 6, 5, 3, 4],
                8 => [0, 2, 1, 7, 5, 6, 3, 4],
                _ => null
            };
            long totalFrames = _decoder.TotalSamples;
            // Guards the multiplication below, so that totalFrames × BlockAlign cannot overflow a
            // long.
            if (totalFrames < 0 || totalFrames > long.MaxValue / _format.BlockAlign)
                throw new InvalidDataException("Invalid Vorbis duration.");
            _length = totalFrames * _format.BlockAlign;
            if (_decoder.FindNextStream())
                throw new NotSupportedException("Concatenated Vorbis logical streams are not supported.");
            _nativeSeekRange = ReadNativeSeekRange(totalFrames);
        }
        catch
        {
            _decoder?.Dispose();
            _input.Dispose();
            throw;
        }
    }

    private VorbisReader CreateDecoder() =>
        new(_input, false) { ClipSamples = false };

    internal bool HasIndexedSeekRange => _nativeSeekRange != null;

    public override WaveFormat WaveFormat => _format;
    public override long Length => _length;
    public override bool CanRead => !_disposed;
    public override bool CanSeek => !_disposed;
    public override long Position
    {
        get { lock (_decoderGate) { ObjectDisposedException.ThrowIf(_disposed, this); return _position; } }
        set { lock (_decoderGate) SetPosition(value); }
    }

    /// <summary>
    /// The caller holds _decoderGate. The value is rounded down to a whole frame: with stereo
    /// floats (BlockAlign 8), 1003 becomes 1000.
    /// </summary>
    private void SetPosition(long value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (value < 0 || value > _length) throw new ArgumentOutOfRangeException(nameof(value));
        long target = value - value % _format.BlockAlign;
        if (target == _position) return;
        if (target == _length) { _position = target; return; }
        if (_nativeSeekRange is { } seekRange)
        {
            var (firstDataOffset, lastPageOffset) = seekRange;
            // A native seek is tried only inside the indexed range, and only when moving backwards
            // or more than 8192 frames ahead. Shorter forward moves are decoded through by the
            // loop below.
            if (target >= firstDataOffset && (target < _position || target - _position > 8192L * _format.BlockAlign))
            {
                // Targets at or past the last indexed page are approached from 8192 frames before
                // it, though never before the range start. The loop below then decodes the rest.
                long seekTarget = target < lastPageOffset
                    ? target
                    : Math.Max(firstDataOffset, lastPageOffset - 8192L * _format.BlockAlign);
                try
                {
                    _decoder.SamplePosition = seekTarget / _format.BlockAlign;
                    _position = seekTarget;
                }
                catch (InvalidDataException)
                {
                    // A failed native seek restarts decoding from sample 0, and the forward loop
                    // then reaches the target.
                    ResetDecoder();
                }
            }
        }
        if (target < _position) ResetDecoder();
        // Decodes and discards at most 4096 frames per pass. Both target and _position are
        // frame-aligned, so (target − _position) / 4 is always whole frames. Running out of data
        // before the target throws.
        var scratch = new float[4096 * _format.Channels];
        while (_position < target)
            if (Read(scratch, 0, (int)Math.Min(scratch.Length, (target - _position) / 4)) == 0)
                throw new EndOfStreamException("Vorbis ended before the requested position.");
    }

    /// <summary>
    /// Returns null at the first thing it cannot trust: a bad capture pattern or version, or a
    /// checksum mismatch. It also returns null if the first page is not a beginning-of-stream
    /// Vorbis identification header, if a second serial number appears, or if page sequence numbers
    /// skip. Granules that are out of range or go backwards also give null.
    /// </summary>
    private (long First, long Last)? ReadNativeSeekRange(long totalFrames)
    {
        // Sized for the largest possible page: 27 header bytes, 255 lacing values and 255 segments
        // of 255 bytes.
        var header = new byte[27 + 255 + 255 * 255];
        var offset = 0L;
        var granule = 0L;
        var firstAudioGranule = 0L;
        uint serialNumber = 0, pageNumber = 0;
        while (offset < _input.Length)
        {
            if (_input.Length - offset < 27) return null;
            ReadAt(header.AsSpan(0, 27), offset);
            if (!header.AsSpan(0, 4).SequenceEqual("OggS"u8) || header[4] != 0) return null;
            int segmentCount = header[26];
            ReadAt(header.AsSpan(27, segmentCount), offset + 27);
            int bodyLength = 27 + segmentCount;
            for (int i = 0; i < segmentCount; i++) bodyLength += header[27 + i];
            if (bodyLength > _input.Length - offset) return null;
            ReadAt(header.AsSpan(27 + segmentCount, bodyLength - 27 - segmentCount), offset + 27 + segmentCount);
            uint pageCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(22, 4));
            // The checksum is computed with its own field zeroed, as the Ogg format defines it.
            header.AsSpan(22, 4).Clear();
            uint calculatedCrc = 0;
            foreach (byte b in header.AsSpan(0, bodyLength))
                calculatedCrc = (calculatedCrc << 8) ^ CrcTable[(byte)((calculatedCrc >> 24) ^ b)];
            if (calculatedCrc != pageCrc) return null;
            var pageSerial = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(14, 4));
            var currentPageNumber = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(18, 4));
            if (offset == 0)
            {
                int headerOffset = 27 + segmentCount;
                if ((header[5] & 0x02) == 0 || bodyLength - headerOffset < 7 || header[headerOffset] != 1 ||
                    !header.AsSpan(headerOffset + 1, 6).SequenceEqual("vorbis"u8)) return null;
                serialNumber = pageSerial;
            }
            if (pageSerial != serialNumber || currentPageNumber != pageNumber++) return null;
            long absoluteGranule = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6, 8));
            // A granule of -1 marks a page on which no packet ends. Such pages pass, but they do
            // not update granule.
            if (absoluteGranule < -1 || absoluteGranule > totalFrames ||
                (absoluteGranule >= 0 && absoluteGranule < granule)) return null;
            // On the end-of-stream page, the file must end right after it and its granule must
            // equal TotalSamples. The range runs from the first audio granule (at least 8192) to
            // the last earlier page's granule, both in bytes. For stereo floats with 100000 as
            // that last granule, the range is (65536, 800000).
            if ((header[5] & 0x04) != 0)
            {
                if (offset + bodyLength != _input.Length || absoluteGranule != totalFrames) return null;
                long firstSeekGranule = Math.Max(8192L, firstAudioGranule);
                return granule <= firstSeekGranule ? null :
                    (firstSeekGranule * _format.BlockAlign, granule * _format.BlockAlign);
            }
            if (absoluteGranule > 0 && firstAudioGranule == 0) firstAudioGranule = absoluteGranule;
            if (absoluteGranule >= 0) granule = absoluteGranule;
            offset += bodyLength;
        }
        return null;
    }

    /// <summary>
    /// Reads at an explicit offset rather than through the stream's position. Short reads are
    /// repeated, and reaching the end of the file throws.
    /// </summary>
    private void ReadAt(Span<byte> target, long offset)
    {
        while (!target.IsEmpty)
        {
            int read = RandomAccess.Read(_input.SafeFileHandle, target, offset);
            if (read == 0) throw new EndOfStreamException("Incomplete Ogg page.");
            target = target[read..];
            offset += read;
        }
    }

    /// <summary>
    /// Builds a byte-wise table for a most-significant-bit-first CRC, with no bit reflection.
    /// </summary>
    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (int i = 0; i < table.Length; i++)
        {
            uint r = (uint)(i << 24);
            for (int bit = 0; bit < 8; bit++)
                r = (r << 1) ^ ((r & 0x80000000) != 0 ? 0x04c11db7u : 0);
            table[i] = r;
        }
        return table;
    }

    /// <summary>
    /// The caller holds _decoderGate. Rewinds the shared file and starts a fresh decoder at sample
    /// 0.
    /// </summary>
    private void ResetDecoder()
    {
        _decoder.Dispose();
        _input.Position = 0;
        _decoder = CreateDecoder();
        _position = 0;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        return ReadSamples(buffer.AsSpan(offset, count));
    }

    private int ReadSamples(Span<float> buffer)
    {
        lock (_decoderGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Requests no more floats than remain before Length and rounds down to whole frames,
            // so a read never splits a frame. Returns 0 at the end.
            int request = (int)Math.Min(buffer.Length, (_length - _position) / 4);
            request -= request % _format.Channels;
            if (request == 0) return 0;
            int read = _decoder.ReadSamples(buffer[..request]);
            // The decoder's count must be a whole number of frames no larger than the request. Any
            // other count is treated as invalid data.
            if (read < 0 || read > request || read % _format.Channels != 0) throw new InvalidDataException("Invalid Vorbis sample count.");
            if (_waveChannelOrder is { } order)
            {
                // Eight floats cover the largest layout in _waveChannelOrder.
                Span<float> frame = stackalloc float[8];
                for (int sourceFrame = 0; sourceFrame < read; sourceFrame += order.Length)
                {
                    buffer.Slice(sourceFrame, order.Length).CopyTo(frame);
                    for (int c = 0; c < order.Length; c++) buffer[sourceFrame + c] = frame[order[c]];
                }
            }
            _position += read * 4L;
            return read;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        return Read(buffer.AsSpan(offset, count));
    }

    public override int Read(Span<byte> buffer)
    {
        // Trims the buffer to whole frames and reads it as floats. With BlockAlign 8, a 100-byte
        // buffer uses 96 bytes (at most 24 floats), and the result is counted in bytes.
        int usableBytes = buffer.Length - buffer.Length % _format.BlockAlign;
        return ReadSamples(MemoryMarshal.Cast<byte, float>(buffer[..usableBytes])) * 4;
    }

    protected override void Dispose(bool disposing)
    {
        lock (_decoderGate)
        {
            // Runs only once. The input file is closed even if disposing the decoder throws, and
            // later reads throw ObjectDisposedException.
            if (!_disposed && disposing) { try { _decoder.Dispose(); } finally { _input.Dispose(); _disposed = true; } }
        }
        base.Dispose(disposing);
    }
}
