using System;
using System.IO;
using System.Linq;
using System.Text;
namespace Orca.Core.Signal;

/// <summary>
/// Writes WAV audio files. Three target formats: 16-bit PCM mono, 16-bit PCM
/// stereo, and 32-bit floating-point multi-channel.
/// </summary>
public static class WavFile
{
    /// <summary>
    /// Software identity, written as IART into the INFO chunk of every WAV that
    /// carries metadata.
    /// </summary>
    public const string Artist = "Optimized Ray-tracing for Comprehensive Acoustics";

    // ------------------------------------------------------------------
    // 16-bit PCM, mono
    // ------------------------------------------------------------------
    public static void Write(string path, float[] samples, int sampleRate)
    {
        Write(path, samples, sampleRate, null);
    }

    public static void Write(string path, float[] samples, int sampleRate, SignalMetadata? metadata)
    {
        // A null metadata writes no INFO or private chunk, so the file is a plain 44-byte-header
        // WAV plus samples.
        if (samples is null) throw new ArgumentNullException(nameof(samples));
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));

        // Both chunks are built before the file is opened, so a metadata serialization failure
        // leaves no half-written file behind.
        byte[] infoChunk = metadata is null ? [] : BuildInfoChunk(metadata);
        byte[] metadataChunk = metadata is null ? [] : BuildMetadataChunk(metadata);

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);

        int dataBytes = samples.Length * 2;
        writer.Write(Fcc("RIFF"));
        // RIFF size counts everything after the first 8 bytes: 4 (WAVE) + 24 (fmt) + 8 (data
        // header) = 36, plus samples and trailing chunks. E.g. 1000 samples with no metadata gives
        // 36 + 2000 = 2036.
        writer.Write(36 + dataBytes + infoChunk.Length + metadataChunk.Length);
        writer.Write(Fcc("WAVE"));
        writer.Write(Fcc("fmt "));
        writer.Write(16);                 // PCM fmt chunk is 16 bytes
        writer.Write((short)1);           // PCM
        writer.Write((short)1);           // Mono
        writer.Write(sampleRate);
        // Byte rate is sampleRate * blockAlign, e.g. 48000 Hz mono 16-bit gives 96000 bytes per
        // second.
        writer.Write(sampleRate * 2);     // 16-bit mono
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Fcc("data"));
        writer.Write(dataBytes);

        foreach (float sample in samples)
        {
            // Clip rather than wrap, otherwise the spike shows up as a click.
            double clipped = sample;
            if (clipped > 1) clipped = 1;
            if (clipped < -1) clipped = -1;
            // Scaling by 32767 rather than 32768 keeps +1.0 in range, so -1.0 maps to -32767 and
            // -32768 is never produced.
            writer.Write((short)Math.Round(clipped * short.MaxValue));
        }

        // Extra chunks go after the data chunk. The reader walks chunks, so it finds them in any
        // order.
        if (infoChunk.Length > 0) writer.Write(infoChunk);
        if (metadataChunk.Length > 0) writer.Write(metadataChunk);
    }

    /// <summary>
    /// Packs four ASCII characters little-endian, so the int written by BinaryWriter appears on
    /// disk in reading order. The string must have at least four characters.
    /// </summary>
    private static int Fcc(string s) =>
        s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24);

    /// <summary>
    /// Binary private chunk that carries the <see cref="SignalMetadata"/> so that
    /// renders stay identifiable after they have been detached from the scene that
    /// produced them.
    /// </summary>
    private static byte[] BuildMetadataChunk(SignalMetadata m)
    {
        // Written with the id "Orca". The reader also accepts "GAcm", so both ids must keep the
        // same payload layout.
        const string chunkId = "Orca";

        byte[] payload = System.Text.Encoding.UTF8.GetBytes(m.Serialize());
        using var buffer = new MemoryStream();
        using var w = new BinaryWriter(buffer);
        w.Write(Fcc(chunkId));
        w.Write(payload.Length);
        w.Write(payload);
        // The chunk length records only the payload, while the buffer includes the pad byte. The
        // RIFF size therefore counts the pad as well, which the RIFF alignment rule requires.
        if ((payload.Length & 1) != 0) w.Write((byte)0);   // RIFF pad byte is outside Length
        w.Flush();
        return buffer.ToArray();
    }

    /// <summary>
    /// WAV INFO list chunk. Kept legible on purpose: almost no tool prints an
    /// unknown chunk, so the important facts have to also be plain ASCII that
    /// anything at all can display.
    /// </summary>
    private static byte[] BuildInfoChunk(SignalMetadata m)
    {
        using var buffer = new MemoryStream();
        using var w = new BinaryWriter(buffer);

        w.Write(Fcc("LIST"));
        // Position of the LIST size field, which is filled in once the subchunks have been
        // written.
        long sizeAt = buffer.Position;
        w.Write(0);                       // patched below

        w.Write(Fcc("INFO"));

        WriteZStr(w, Fcc("INAM"), m.ToListing());
        WriteZStr(w, Fcc("IART"), Artist);
        WriteZStr(w, Fcc("ISFT"), "Orca");
        WriteZStr(w, Fcc("ICMT"), m.ToString());

        long end = buffer.Position;
        buffer.Position = sizeAt;
        // The LIST size covers everything after the size field, including the "INFO" tag: end -
        // sizeAt - 4.
        w.Write((int)(end - sizeAt - 4));
        w.Flush();
        return buffer.ToArray();
    }

    private static void WriteZStr(BinaryWriter w, int id, string value)
    {
        // The terminating NUL is included in the recorded subchunk size, so ReadInfoName cuts the
        // text at the first NUL.
        byte[] b = System.Text.Encoding.UTF8.GetBytes(value + "\0");
        w.Write(id);
        w.Write(b.Length);
        w.Write(b);
        // The pad byte is not counted in the size field, and readers skip to an even offset.
        if ((b.Length & 1) != 0) w.Write((byte)0);     // RIFF word alignment
    }

    // ------------------------------------------------------------------
    // 16-bit PCM, stereo (little-endian L/R interleaved)
    // ------------------------------------------------------------------
    public static void WriteStereo(
        string path,
        float[] left,
        float[] right,
        int sampleRate,
        SignalMetadata? metadata = null)
    {
        // Channels of different lengths are allowed, and the shorter one is padded with silence up
        // to the longer one.
        if (left is null || right is null) throw new ArgumentNullException();
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));

        byte[] infoChunk = metadata is null ? [] : BuildInfoChunk(metadata);
        byte[] metadataChunk = metadata is null ? [] : BuildMetadataChunk(metadata);

        int frames = Math.Max(left.Length, right.Length);

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);

        int dataBytes = frames * 4;       // 2 ch * 2 byte/sample
        writer.Write(Fcc("RIFF"));
        // Same 36-byte header arithmetic as mono, with 4 bytes per frame.
        writer.Write(36 + dataBytes + infoChunk.Length + metadataChunk.Length);
        writer.Write(Fcc("WAVE"));
        writer.Write(Fcc("fmt "));
        writer.Write(16);
        writer.Write((short)1);           // PCM
        writer.Write((short)2);           // Stereo
        writer.Write(sampleRate);
        writer.Write(sampleRate * 4);     // 2 ch * 16-bit
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write(Fcc("data"));
        writer.Write(dataBytes);

        for (int frame = 0; frame < frames; frame++)
        {
            writer.Write(ToPcm16(frame < left.Length ? left[frame] : 0f));
            writer.Write(ToPcm16(frame < right.Length ? right[frame] : 0f));
        }

        if (infoChunk.Length > 0) writer.Write(infoChunk);
        if (metadataChunk.Length > 0) writer.Write(metadataChunk);
    }

    /// <summary>
    /// Any number of channels, as 32-bit IEEE float.
    /// Channels shorter than the longest one are padded with zeros.
    /// </summary>
    public static void WriteFloatMultiChannel(
        string path,
        float[][] channels,
        int sampleRate,
        SignalMetadata? metadata = null)
    {
        if (channels is null || channels.Length == 0)
            throw new ArgumentException("No channels at all.", nameof(channels));
        foreach (float[] ch in channels)
            if (ch is null) throw new ArgumentNullException(nameof(channels));
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));

        byte[] infoChunk = metadata is null ? [] : BuildInfoChunk(metadata);
        byte[] metadataChunk = metadata is null ? [] : BuildMetadataChunk(metadata);

        int channelCount = channels.Length;
        int frames = 0;
        foreach (float[] ch in channels)
            frames = Math.Max(frames, ch.Length);

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);

        int bytesPerFrame = channelCount * 4;
        int dataBytes = frames * bytesPerFrame;

        writer.Write(Fcc("RIFF"));
        // 50 = 4 (WAVE) + 26 (fmt with an 18-byte body) + 12 (fact chunk) + 8 (data header).
        writer.Write(50 + dataBytes + infoChunk.Length + metadataChunk.Length);   // 50 = header incl. fact
        writer.Write(Fcc("WAVE"));
        writer.Write(Fcc("fmt "));
        writer.Write(18);                         // non-PCM fmt chunk carries cbSize
        writer.Write((short)3);                   // IEEE float
        writer.Write((short)channelCount);
        writer.Write(sampleRate);
        // E.g. 4 channels at 48000 Hz: 16 bytes per frame, 768000 bytes per second.
        writer.Write(sampleRate * bytesPerFrame);
        writer.Write((short)bytesPerFrame);
        writer.Write((short)32);
        writer.Write((short)0);                   // cbSize (required for fmt 18)
        writer.Write(Fcc("fact"));                // fact chunk for non-PCM WAVs
        writer.Write(4);
        // The fact chunk holds the frame count per channel, not the total sample count.
        writer.Write(frames);
        writer.Write(Fcc("data"));
        writer.Write(dataBytes);

        // Interleaved: sample 0 of every channel, then sample 1, and so on.
        for (int frame = 0; frame < frames; frame++)
            for (int ch = 0; ch < channelCount; ch++)
                writer.Write(frame < channels[ch].Length ? channels[ch][frame] : 0f);

        if (infoChunk.Length > 0) writer.Write(infoChunk);
        if (metadataChunk.Length > 0) writer.Write(metadataChunk);
    }

    /// <summary>
    /// Same clip-and-scale rule as the mono writer, so mono and stereo files quantize identically.
    /// </summary>
    private static short ToPcm16(float sample)
    {
        double clipped = sample;
        if (clipped > 1) clipped = 1;
        if (clipped < -1) clipped = -1;
        return (short)Math.Round(clipped * short.MaxValue);
    }

    /// <summary>Reads back a WAV file as mono samples and its sample rate.</summary>
    public static (float[] samples, int sampleRate) Read(string path)
    {
        var r = ReadWithMetadata(path);
        return (r.samples, r.sampleRate);
    }

    /// <summary>
    /// Reads PCM (16/24/32-bit) and 32-bit IEEE-float files back into mono
    /// floats, and recovers the embedded <see cref="SignalMetadata"/> if the
    /// file carries one. Multi-channel files are mixed down to mono.
    /// </summary>
    public static (float[] samples, int sampleRate, SignalMetadata? metadata) ReadWithMetadata(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(stream);

        if (reader.ReadInt32() != Fcc("RIFF")) throw new InvalidDataException("Missing RIFF header.");
        // The RIFF size is ignored; the chunk walk is bounded by the real stream length instead.
        reader.ReadInt32();
        if (reader.ReadInt32() != Fcc("WAVE")) throw new InvalidDataException("Not a WAVE file.");

        short format = 0;
        short channels = 0;
        short bits = 0;
        int sampleRate = 0;
        float[]? samples = null;
        SignalMetadata? metadata = null;
        string? legacyTitle = null;

        // Walk the chunks rather than assuming fmt comes first: third-party tools
        // routinely insert LIST/fact/JUNK chunks between them.
        while (stream.Position + 8 <= stream.Length)
        {
            int chunkId = reader.ReadInt32();
            int chunkSize = reader.ReadInt32();
            // Odd-sized chunks are followed by a pad byte that the size does not count.
            long next = stream.Position + chunkSize + (chunkSize & 1);   // word-aligned

            if (chunkId == Fcc("fmt "))
            {
                format = reader.ReadInt16();
                channels = reader.ReadInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadInt32();               // byte rate
                reader.ReadInt16();               // block align
                bits = reader.ReadInt16();

                // In extensible headers the real format is the first two bytes of the SubFormat
                // GUID, 24 bytes into the fmt body, which requires a body of at least 40 bytes.
                if (format == unchecked((short)0xFFFE) && chunkSize >= 40)
                {
                    // WAVE_FORMAT_EXTENSIBLE: the real format id further in.
                    reader.ReadInt16();           // cbSize
                    reader.ReadInt16();           // wValidBitsPerSample
                    reader.ReadInt32();           // dwChannelMask
                    format = reader.ReadInt16();
                }
            }
            else if (chunkId == Fcc("data"))
            {
                // A data chunk can only be decoded once channels and rate are known, so fmt must
                // come earlier in the file.
                if (channels <= 0 || sampleRate <= 0)
                    throw new InvalidDataException("The data chunk appeared before the fmt chunk.");
                samples = ReadData(reader, chunkSize, format, channels, bits);
            }
            else if (chunkId == Fcc("Orca") || chunkId == Fcc("GAcm"))
            {
                byte[] payload = reader.ReadBytes(chunkSize);
                // A later private chunk overwrites an earlier one, so the last one wins.
                metadata = SignalMetadata.Deserialize(System.Text.Encoding.UTF8.GetString(payload));
            }
            else if (chunkId == Fcc("LIST") && chunkSize >= 4 && reader.ReadInt32() == Fcc("INFO"))
            {
                legacyTitle = ReadInfoName(reader, chunkSize - 4);
            }

            if (next > stream.Length) break;
            stream.Position = next;
        }

        if (samples is null) throw new InvalidDataException("data chunk not found.");

        // Files this library writes carry their metadata in the private chunk;
        // anything without one falls back on the INFO title.
        SignalMetadata? resolved = metadata
            ?? (legacyTitle is null ? null : new SignalMetadata(legacyTitle, SignalKind.Generic));
        return (samples, sampleRate, resolved);
    }

    private static string? ReadInfoName(BinaryReader r, int infoBytes)
    {
        long end = r.BaseStream.Position + infoBytes;
        string? result = null;
        // Walks the INFO subchunks only within the LIST bounds. The last INAM found wins.
        while (r.BaseStream.Position + 8 <= end)
        {
            int id = r.ReadInt32();
            int size = r.ReadInt32();
            long next = r.BaseStream.Position + size + (size & 1);
            if (id == Fcc("INAM"))
            {
                byte[] b = r.ReadBytes(size);
                int nul = Array.IndexOf(b, (byte)0);
                // Cuts at the first NUL; without one, the whole subchunk is used as text.
                result = System.Text.Encoding.UTF8.GetString(b, 0, nul >= 0 ? nul : b.Length);
            }
            if (next > end) break;
            r.BaseStream.Position = next;
        }
        return result;
    }

    private static float[] ReadData(BinaryReader r, int dataBytes, short format, short channels, short bits)
    {
        int bytesPerSample = bits / 8;
        // Partial trailing frames are dropped by the integer division. E.g. 10 bytes of stereo
        // 16-bit gives 2 frames, and 2 bytes are ignored.
        int frames = dataBytes / (bytesPerSample * channels);
        var mono = new float[frames];
        // Channels are averaged, not summed, so a full-scale mixdown stays within ±1.
        double scale = 1.0 / channels;

        for (int frame = 0; frame < frames; frame++)
        {
            double mix = 0;
            for (int ch = 0; ch < channels; ch++)
            {
                double value;
                if (format == 3 && bits == 32)        // IEEE float
                    value = r.ReadSingle();
                else if (format == 1 && bits == 16)   // PCM
                    value = r.ReadInt16() / 32768.0;
                else if (format == 1 && bits == 24)
                {
                    int b0 = r.ReadByte(), b1 = r.ReadByte(), b2 = r.ReadByte();
                    int packed = b0 | (b1 << 8) | (b2 << 16);
                    // Sign-extends the 24-bit value, e.g. bytes FF FF FF give -1.
                    if ((packed & 0x800000) != 0) packed |= unchecked((int)0xFF000000);
                    value = packed / 8388608.0;
                }
                else if (format == 1 && bits == 32)
                    value = r.ReadInt32() / 2147483648.0;
                else
                    throw new InvalidDataException($"Unsupported WAV format (format={format}, bits={bits}).");

                mix += value;
            }
            mono[frame] = (float)(mix * scale);
        }
        return mono;
    }
}
