/*
 * Pins the plugin's pure rules with fixed inputs and no running round: weighted effect picking,
 * the raw value range for items, the wording of notices, vector parsing from config text, the
 * pizza mesh, and WAV decoding. Wav builds sound files in memory, so each sample format and each
 * refusal can be checked byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using PoisonMysteryPizza;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The public rules the jobs rest on, without a round.</summary>
    public class RuleTests
    {
        [Fact]
        public void PickWeightedWalksTheAvailableWeights()
        {
            bool[] all = { true, true, true };
            // With weights 3, 0, 1 the total is 4: a roll of 0.7 lands at 2.8, inside the first
            // weight, while 0.8 lands at 3.2, past it, so the zero weight is skipped and index 2
            // wins.
            Assert.Equal(0, PizzaLogic.PickWeighted(new[] { 3, 0, 1 }, all, 0.7));
            Assert.Equal(2, PizzaLogic.PickWeighted(new[] { 3, 0, 1 }, all, 0.8));
            // Unavailable entries drop out of the total, negative weights count as nothing, a roll
            // of 1.0 still lands on the last positive entry, and with no positive available weight
            // the result is -1.
            Assert.Equal(2, PizzaLogic.PickWeighted(new[] { 3, 5, 1 }, new[] { false, false, true }, 0.0));
            Assert.Equal(1, PizzaLogic.PickWeighted(new[] { -4, 2, 0 }, all, 0.1));
            Assert.Equal(2, PizzaLogic.PickWeighted(new[] { 1, 0, 1 }, all, 1.0));
            Assert.Equal(-1, PizzaLogic.PickWeighted(new[] { 0, -1, 5 }, new[] { true, true, false }, 0.5));
        }

        [Fact]
        public void RawValueRangeScalesBackToTheWantedRange()
        {
            // The returned max is exclusive: 20 through 41 halve and truncate to 10 through 20,
            // while 42 would give 21.
            PizzaLogic.RawValueRange(10, 20, 0.5f, out int min, out int max);
            Assert.Equal((20, 42), (min, max));
            foreach (float m in new[] { 0.4f, 0.37f })
            {
                PizzaLogic.RawValueRange(30, 60, m, out min, out max);
                // Truncating each raw value times the multiplier must give back the wanted range
                // exactly, even with a multiplier such as 0.37 that divides unevenly.
                int[] scaled = Enumerable.Range(min, max - min).Select(v => (int)(v * m)).ToArray();
                Assert.Equal((30, 60), (scaled.Min(), scaled.Max()));
            }
            // A reversed range collapses to the minimum, and a multiplier too small falls back to 0.4.
            PizzaLogic.RawValueRange(50, 10, 0.5f, out min, out max);
            // Minimum 50 at 0.5 gives raw 100, and 100 and 101 both scale back to 50.
            Assert.Equal((100, 102), (min, max));
            PizzaLogic.RawValueRange(10, 20, 0f, out min, out max);
            // Under the fallback of 0.4, raw 25 through 52 scale to 10 through 20.
            Assert.Equal((25, 53), (min, max));
        }

        [Fact]
        public void DurationAndDescribeWordTheNotice()
        {
            // Seconds round to whole numbers, take the singular for one and never go below zero;
            // 59.6 reads as 60 seconds because minutes start at 60, and minutes keep at most one
            // decimal, so 119 seconds reads as 2.
            Assert.Equal("1 second", PizzaLogic.Duration(1.2f));
            Assert.Equal("0 seconds", PizzaLogic.Duration(-5f));
            Assert.Equal("60 seconds", PizzaLogic.Duration(59.6f));
            Assert.Equal("1 minute", PizzaLogic.Duration(60f));
            Assert.Equal("1.5 minutes", PizzaLogic.Duration(90f));
            Assert.Equal("2 minutes", PizzaLogic.Duration(119f));
            // Speed shows its multiplier as a percent gain, Shrink its scale as a percent of size,
            // Poison its value as damage with no duration, and an unknown effect a generic line.
            Assert.Equal("You have +25% speed for 10 minutes", PizzaLogic.Describe(PizzaEffect.Speed, 600f, 1.25f));
            Assert.Equal("You shrank to 10% size for 2 minutes", PizzaLogic.Describe(PizzaEffect.Shrink, 120f, 0.1f));
            Assert.Equal("You took 50% damage", PizzaLogic.Describe(PizzaEffect.Poison, 0f, 50f));
            Assert.Equal("You have unlimited stamina for 5 minutes", PizzaLogic.Describe(PizzaEffect.Stamina, 300f, 0f));
            Assert.Equal("Something happened", PizzaLogic.Describe((PizzaEffect)42, 0f, 0f));
        }

        [Fact]
        public void ParseVectorFallsBackOnBadText()
        {
            var fallback = new Vector3(1f, 2f, 3f);
            // Spaces around the parts are ignored; anything but exactly three comma-separated
            // numbers returns the fallback unchanged.
            Assert.Equal(new Vector3(0.02f, 0.1f, -0.1f), PizzaConfig.ParseVector(" 0.02, 0.1 ,-0.1", fallback));
            foreach (string bad in new[] { null, " ", "1,2", "1,2,3,4", "1,x,3", "1;2;3" })
                Assert.Equal(fallback, PizzaConfig.ParseVector(bad, fallback));
        }

        [Fact]
        public void GeometryIsClosedWithACreasedRim()
        {
            // 533 vertices is 13 rings of 41, which matches the ring starts 7 * 41 and 8 * 41 used
            // below, with 532 as the last vertex.
            PizzaGeometry.MeshData mesh = PizzaGeometry.Build();
            Assert.Equal(533, mesh.VertexCount);
            Assert.Equal(mesh.Positions.Length, mesh.Normals.Length);
            Assert.Equal(mesh.VertexCount * 2, mesh.Uvs.Length);
            Assert.Equal(0, mesh.Triangles.Length % 3);
            Assert.All(mesh.Triangles, i => Assert.InRange(i, 0, mesh.VertexCount - 1));
            // No triangle collapses on the axis.
            Assert.Equal((7 * 2 - 1 + 4 * 2 - 1) * 40, mesh.Triangles.Length / 3);
            Assert.All(mesh.Uvs, u => Assert.InRange(u, 0f, 1f));

            Vector3 N(int v) => new Vector3(mesh.Normals[v * 3], mesh.Normals[v * 3 + 1], mesh.Normals[v * 3 + 2]);
            // The top centre faces up, the bottom centre down, and the rim's two rings meet at one
            // position with different normals.
            Assert.Equal(Vector3.up, N(0));
            Assert.Equal(Vector3.down, N(532));
            int topRim = 7 * 41, bottomRim = 8 * 41;
            // Only the heights are compared: the two rim rings share a y, their normals differ by
            // more than a small angle, and both have positive x.
            Assert.Equal(mesh.Positions[topRim * 3 + 1], mesh.Positions[bottomRim * 3 + 1]);
            Assert.True(Vector3.Dot(N(topRim), N(bottomRim)) < 0.9f);
            Assert.True(N(topRim).x > 0f && N(bottomRim).x > 0f);
        }

        /// <summary>
        /// Writes a minimal RIFF WAVE with the RIFF size left at 0. The optional LIST chunk
        /// declares 3 bytes but writes 4, the pad byte that keeps chunks on even offsets, so the
        /// reader must skip it. The fmt chunk holds 8000 Hz, with byte rate and block align derived
        /// from the channels and bits.
        /// </summary>
        private static byte[] Wav(int format, int channels, int bits, byte[] data, bool extraChunk = false)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF".ToCharArray());
            w.Write(0);
            w.Write("WAVE".ToCharArray());
            if (extraChunk)
            {
                w.Write("LIST".ToCharArray());
                w.Write(3);
                w.Write(new byte[4]);
            }
            w.Write("fmt ".ToCharArray());
            w.Write(16);
            w.Write((short)format);
            w.Write((short)channels);
            w.Write(8000);
            w.Write(8000 * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write((short)bits);
            w.Write("data".ToCharArray());
            w.Write(data.Length);
            w.Write(data);
            return ms.ToArray();
        }

        [Fact]
        public void WavFileReadsEachSampleFormat()
        {
            // 8-bit samples are unsigned around 128, so 0, 128 and 255 map to -1, 0 and 127/128.
            WavFile.Data d8 = WavFile.Read(Wav(1, 1, 8, new byte[] { 0, 128, 255 }, extraChunk: true));
            Assert.Equal(new[] { -1f, 0f, 127f / 128f }, d8.Samples);
            Assert.Equal((1, 8000), (d8.Channels, d8.SampleRate));

            // Two 16-bit stereo samples fill one frame; the three trailing bytes are not a whole
            // frame and yield no samples.
            WavFile.Data d16 = WavFile.Read(Wav(1, 2, 16, BitConverter.GetBytes((short)-32768).Concat(BitConverter.GetBytes((short)16384)).Concat(new byte[3]).ToArray()));
            Assert.Equal(new[] { -1f, 0.5f }, d16.Samples);
            Assert.Equal(2, d16.Channels);

            // The 24-bit values 0x400000 and 0xC00000 read as plus and minus half of 2^23, 32-bit
            // integers are divided by 2^31, and format 3 reads floats as stored.
            Assert.Equal(new[] { 0.5f, -0.5f }, WavFile.Read(Wav(1, 1, 24, new byte[] { 0, 0, 0x40, 0, 0, 0xC0 })).Samples);
            Assert.Equal(new[] { -0.25f }, WavFile.Read(Wav(1, 1, 32, BitConverter.GetBytes(int.MinValue / 4))).Samples);
            Assert.Equal(new[] { 0.75f }, WavFile.Read(Wav(3, 1, 32, BitConverter.GetBytes(0.75f))).Samples);
        }

        [Fact]
        public void WavFileRefusesWhatItCannotRead()
        {
            byte[] good = Wav(1, 1, 16, new byte[4]);
            // A three-byte file, 12-bit samples, format 2, data two bytes short of its declared
            // length, and a file that ends after the 36 bytes of RIFF header and fmt chunk all
            // throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => WavFile.Read(new byte[] { 1, 2, 3 }));
            Assert.Throws<InvalidDataException>(() => WavFile.Read(Wav(1, 1, 12, new byte[4])));
            Assert.Throws<InvalidDataException>(() => WavFile.Read(Wav(2, 1, 16, new byte[4])));
            Assert.Throws<InvalidDataException>(() => WavFile.Read(good.Take(good.Length - 2).ToArray()));
            Assert.Throws<InvalidDataException>(() => WavFile.Read(good.Take(36).ToArray()));
        }
    }
}
