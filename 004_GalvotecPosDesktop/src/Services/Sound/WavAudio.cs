using System.Text;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Reads and writes 16-bit PCM WAV files and applies a volume gain.</summary>
public static class WavAudio
{
    /// <summary>Gain for a volume of 0–100; the square follows how loud it sounds.</summary>
    public static double VolumeToGain(int volume)
    {
        var v = Math.Clamp(volume, 0, 100) / 100.0;
        return v * v;
    }

    /// <summary>A WAV file of the sound with every sample scaled by the gain.</summary>
    public static byte[] Encode(PcmAudio pcm, double gain)
    {
        var dataBytes = pcm.Samples.Length * 2;
        using var stream = new MemoryStream(44 + dataBytes);
        using var w = new BinaryWriter(stream, Encoding.ASCII);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + dataBytes);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)pcm.Channels);
        w.Write(pcm.SampleRate);
        w.Write(pcm.SampleRate * pcm.Channels * 2);
        w.Write((short)(pcm.Channels * 2));
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataBytes);
        foreach (var s in pcm.Samples)
        {
            w.Write((short)Math.Clamp(Math.Round(s * gain), short.MinValue, short.MaxValue));
        }

        w.Flush();
        return stream.ToArray();
    }

    /// <summary>Reads a 16-bit PCM WAV file; null when it is not one.</summary>
    public static PcmAudio? Decode(byte[] bytes)
    {
        if (bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            return null;
        int channels = 0, rate = 0, bits = 0;
        var pos = 12;
        while (pos + 8 <= bytes.Length)
        {
            var id = Encoding.ASCII.GetString(bytes, pos, 4);
            var size = BitConverter.ToInt32(bytes, pos + 4);
            var body = pos + 8;
            if (size < 0 || body + size > bytes.Length) size = bytes.Length - body;
            if (id == "fmt " && size >= 16)
            {
                // Only plain PCM (format 1) is read.
                if (BitConverter.ToInt16(bytes, body) != 1) return null;
                channels = BitConverter.ToInt16(bytes, body + 2);
                rate = BitConverter.ToInt32(bytes, body + 4);
                bits = BitConverter.ToInt16(bytes, body + 14);
            }
            else if (id == "data")
            {
                if (bits != 16 || channels <= 0 || rate <= 0) return null;
                var samples = new short[size / 2];
                Buffer.BlockCopy(bytes, body, samples, 0, samples.Length * 2);
                return new PcmAudio(samples, rate, channels);
            }

            // Chunks are padded to an even length.
            pos = body + size + (size & 1);
        }

        return null;
    }
}
