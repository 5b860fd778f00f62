using System;
using System.IO;
using System.Text;

namespace PoisonMysteryPizza
{
    /// <summary>
    /// Reads RIFF/WAVE files into interleaved float samples, so the sounds beside the plug-in
    /// can be loaded without Unity's audio importer. Needs no Unity, like PizzaLogic.
    /// </summary>
    public static class WavFile
    {
        public sealed class Data
        {
            /// <summary>Interleaved, scaled to -1..1.</summary>
            public float[] Samples;
            public int Channels;
            public int SampleRate;
        }

        private const int FormatPcm = 1;
        private const int FormatFloat = 3;
        private const int FormatExtensible = 0xFFFE;

        /// <summary>
        /// PCM with 8, 16, 24 or 32 bits, or 32-bit float. Chunks other than "fmt " and "data"
        /// are skipped. Throws InvalidDataException on anything else.
        /// </summary>
        public static Data Read(byte[] file)
        {
            if (file == null || file.Length < 12 || Tag(file, 0) != "RIFF" || Tag(file, 8) != "WAVE")
            {
                throw new InvalidDataException("not a RIFF/WAVE file");
            }

            int format = 0, channels = 0, rate = 0, bits = 0;
            bool haveFormat = false;
            int pos = 12;
            while (pos + 8 <= file.Length)
            {
                string id = Tag(file, pos);
                int size = BitConverter.ToInt32(file, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > file.Length)
                {
                    throw new InvalidDataException("chunk '" + id + "' runs past the end of the file");
                }

                if (id == "fmt ")
                {
                    if (size < 16) throw new InvalidDataException("format chunk too short");
                    format = BitConverter.ToUInt16(file, body);
                    channels = BitConverter.ToUInt16(file, body + 2);
                    rate = BitConverter.ToInt32(file, body + 4);
                    bits = BitConverter.ToUInt16(file, body + 14);
                    // The extensible header keeps the real format in the first two bytes of its
                    // sub-format GUID.
                    if (format == FormatExtensible && size >= 26) format = BitConverter.ToUInt16(file, body + 24);
                    haveFormat = true;
                }
                else if (id == "data")
                {
                    if (!haveFormat) throw new InvalidDataException("data chunk before the format chunk");
                    return Decode(file, body, size, format, channels, rate, bits);
                }
                // Chunks are padded to an even size.
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        private static Data Decode(byte[] file, int start, int size, int format, int channels, int rate, int bits)
        {
            if (channels <= 0 || rate <= 0) throw new InvalidDataException("bad channel count or sample rate");
            bool pcm = format == FormatPcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool ieee = format == FormatFloat && bits == 32;
            if (!pcm && !ieee) throw new InvalidDataException($"unsupported format {format} with {bits} bits");

            int width = bits / 8;
            // Whole frames only; a trailing partial frame is dropped.
            int count = size / (width * channels) * channels;
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                int at = start + i * width;
                switch (bits)
                {
                    case 8:
                        // 8-bit PCM is unsigned, centred on 128.
                        samples[i] = (file[at] - 128) / 128f;
                        break;
                    case 16:
                        samples[i] = BitConverter.ToInt16(file, at) / 32768f;
                        break;
                    case 24:
                        // Shifted into the top of an int, so the sign comes along.
                        samples[i] = ((file[at] << 8) | (file[at + 1] << 16) | (file[at + 2] << 24)) / 2147483648f;
                        break;
                    default:
                        samples[i] = ieee ? BitConverter.ToSingle(file, at) : BitConverter.ToInt32(file, at) / 2147483648f;
                        break;
                }
            }
            return new Data { Samples = samples, Channels = channels, SampleRate = rate };
        }

        private static string Tag(byte[] b, int at) => Encoding.ASCII.GetString(b, at, 4);
    }
}
