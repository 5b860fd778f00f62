using System;
using System.Collections.Generic;

namespace PoisonMysteryPizza
{
    /// <summary>
    /// Builds the vertex data for the pizza as plain arrays, so the geometry can be checked
    /// without Unity. The top and the bottom are each a profile swept once around the
    /// vertical axis, and each samples its own half of the texture.
    /// </summary>
    public static class PizzaGeometry
    {
        /// <summary>
        /// Profile points are {radius, height} pairs in the same units as these constants; UVs
        /// divide by Radius, so profile radii must not exceed it.
        /// </summary>
        public const float Radius = 0.172f;
        public const float Height = 0.034f;
        public const int Segments = 40;

        static readonly float[][] TopProfile = new[]
        {
            new[] { 0.000f, 0.014f },   // flat top of the cheese centre
            new[] { 0.070f, 0.014f },
            new[] { 0.132f, 0.014f },
            new[] { 0.141f, 0.019f },
            new[] { 0.150f, 0.030f },
            new[] { 0.159f, 0.034f },
            new[] { 0.167f, 0.029f },
            new[] { 0.172f, 0.017f },   // wrapped over the very edge
        };

        /// <summary>
        /// Starts on the last top point, so the two strips meet at the rim. Separate vertices there
        /// give the rim a hard crease.
        /// </summary>
        static readonly float[][] BottomProfile = new[]
        {
            new[] { 0.172f, 0.017f },
            new[] { 0.167f, 0.005f },
            new[] { 0.152f, 0.000f },
            new[] { 0.075f, 0.000f },
            new[] { 0.000f, 0.000f },
        };

        public sealed class MeshData
        {
            public float[] Positions;
            public float[] Normals;
            public float[] Uvs;
            public int[] Triangles;

            /// <summary>
            /// Three floats per vertex. Build gives (8 + 5) * 41 = 533.
            /// </summary>
            public int VertexCount => Positions.Length / 3;
        }

        public static MeshData Build()
        {
            var positions = new List<float>();
            var normals = new List<float>();
            var uvs = new List<float>();
            var triangles = new List<int>();

            // The top samples the left half of the texture, the bottom the right half.
            AddStrip(TopProfile, 0.25f, positions, normals, uvs, triangles);
            AddStrip(BottomProfile, 0.75f, positions, normals, uvs, triangles);

            return new MeshData
            {
                Positions = positions.ToArray(),
                Normals = normals.ToArray(),
                Uvs = uvs.ToArray(),
                Triangles = triangles.ToArray()
            };
        }

        static void AddStrip(float[][] profile, float uCentre,
                             List<float> pos, List<float> nrm, List<float> uv, List<int> tri)
        {
            int n = profile.Length;
            // The second strip's indices start after the first's vertices, for example 8 * 41 =
            // 328 for the bottom.
            int baseVertex = pos.Count / 3;
            // One extra vertex per ring repeats the j = 0 position at 2π, so each cell can index j
            // + 1 without wrapping.
            int ringSize = Segments + 1;
            var outward = new float[n][];

            for (int i = 0; i < n; i++)
            {
                float r = 0f;
                float ny = 0f;
                if (i > 0)
                {
                    Accumulate(profile[i - 1], profile[i], ref r, ref ny);
                }
                if (i < n - 1)
                {
                    Accumulate(profile[i], profile[i + 1], ref r, ref ny);
                }
                float len = (float)Math.Sqrt(r * r + ny * ny);
                // A point with only zero-length segments falls back to pointing straight up.
                if (len < 1e-6f) { r = 0f; ny = 1f; len = 1f; }
                outward[i] = new[] { r / len, ny / len };
            }

            for (int i = 0; i < n; i++)
            {
                float r = profile[i][0];
                float y = profile[i][1];
                for (int j = 0; j <= Segments; j++)
                {
                    double rad = 2 * Math.PI * j / Segments;
                    float cos = (float)Math.Cos(rad);
                    float sin = (float)Math.Sin(rad);

                    pos.Add(r * cos);
                    pos.Add(y);
                    pos.Add(r * sin);

                    nrm.Add(outward[i][0] * cos);
                    nrm.Add(outward[i][1]);
                    nrm.Add(outward[i][0] * sin);

                    // A planar projection into a 0.49 x 0.98 box centred on uCentre. The top spans
                    // u 0.005..0.495 and the bottom 0.505..0.995, leaving a gap between the
                    // halves.
                    uv.Add(uCentre + r * cos / Radius * 0.245f);
                    uv.Add(0.5f + r * sin / Radius * 0.49f);
                }
            }

            // Two triangles per cell; rings on the axis skip the one that would collapse.
            for (int i = 0; i < n - 1; i++)
            {
                for (int j = 0; j < Segments; j++)
                {
                    int v00 = baseVertex + i * ringSize + j;
                    int v01 = v00 + 1;
                    int v10 = baseVertex + (i + 1) * ringSize + j;
                    int v11 = v10 + 1;
                    // A ring at radius zero is a single point, so a triangle with two corners on
                    // it would have no area.
                    if (profile[i][0] > 1e-6f)
                    {
                        tri.Add(v00); tri.Add(v01); tri.Add(v10);
                    }
                    if (profile[i + 1][0] > 1e-6f)
                    {
                        tri.Add(v01); tri.Add(v11); tri.Add(v10);
                    }
                }
            }
        }

        /// <summary>
        /// The normal is the segment direction turned a quarter turn: (dr, dy) becomes (-dy, dr).
        /// Outward-running profiles like the top get upward normals, and inward-running ones like
        /// the bottom get downward normals, so point order sets which way each strip faces.
        /// </summary>
        private static void Accumulate(float[] p, float[] q, ref float nx, ref float ny)
        {
            float dr = q[0] - p[0];
            float dy = q[1] - p[1];
            float len = (float)Math.Sqrt(dr * dr + dy * dy);
            if (len < 1e-6f)
            {
                return;
            }
            nx += -dy / len;
            ny += dr / len;
        }
    }

    /// <summary>
    /// Pure decision logic, so it can be checked without Unity.
    /// </summary>
    public static class PizzaLogic
    {
        public const int EffectCount = 8;

        /// <summary>
        /// Picks one entry from a list of weights. Weights need not add up to anything; the
        /// effective probability is the ratio over the whole list. Entries that are not
        /// available or have no weight are skipped; -1 means nothing could be picked.
        /// </summary>
        public static int PickWeighted(int[] weights, bool[] available, double roll01)
        {
            // A long total cannot overflow however many int weights are summed. Negative weights
            // are skipped like zero ones. available must be at least as long as weights.
            long total = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                if (available[i] && weights[i] > 0)
                {
                    total += weights[i];
                }
            }
            if (total <= 0)
            {
                return -1;
            }
            // Clamping keeps target below total, so the walk below normally returns. last only
            // catches rounding at the top. With weights {3, 0, 1}, a roll of 0.7 gives 2.8, which
            // picks 0, and 0.8 gives 3.2, which picks 2.
            double target = Math.Min(Math.Max(roll01, 0.0), 0.999999999) * total;
            long walked = 0;
            int last = -1;
            for (int i = 0; i < weights.Length; i++)
            {
                if (available[i] && weights[i] > 0)
                {
                    walked += weights[i];
                    last = i;
                    if (target < walked)
                    {
                        return i;
                    }
                }
            }
            return last;
        }

        /// <summary>
        /// Finds the raw scrap value range whose scaled result matches the wanted range.
        /// The scaled value is the raw value times the multiplier, truncated; the upper
        /// bound is returned exclusive.
        /// </summary>
        public static void RawValueRange(int wantedMin, int wantedMax, float multiplier,
                                         out int rawMin, out int rawMaxExclusive)
        {
            if (wantedMax < wantedMin)
            {
                wantedMax = wantedMin;
            }
            // Zero, negative or tiny multipliers would blow up the divisions, so they fall back to
            // 0.4.
            if (multiplier < 0.01f)
            {
                multiplier = 0.4f;
            }
            rawMin = (int)Math.Ceiling(wantedMin / (double)multiplier);
            // The nudge loops correct float rounding of the guesses. With multiplier 0.5 and
            // wanted 10..20: rawMin is 20, and rawMax starts at 42, where 21 is too big, so it
            // drops to 41, which gives 20. The result is 20..42.
            while ((int)(rawMin * multiplier) < wantedMin)
            {
                rawMin++;
            }
            int rawMax = (int)Math.Floor((wantedMax + 1) / (double)multiplier);
            while (rawMax > rawMin && (int)(rawMax * multiplier) > wantedMax)
            {
                rawMax--;
            }
            if (rawMax < rawMin)
            {
                rawMax = rawMin;
            }
            rawMaxExclusive = rawMax + 1;
        }

        /// <summary>
        /// Human wording for a duration, never decimals of a second.
        /// </summary>
        public static string Duration(float seconds)
        {
            if (seconds < 0f) { seconds = 0f; }
            // Rounding happens after this test, so 59.6 reads "60 seconds", not "1 minute".
            if (seconds < 60f)
            {
                int whole = (int)Math.Round(seconds);
                return whole == 1 ? "1 second" : whole + " seconds";
            }
            // One decimal place. 90 becomes "1.5 minutes" and 119 becomes "2 minutes". The
            // invariant culture keeps a point, not a comma.
            double minutes = Math.Round(seconds / 60.0, 1);
            if (Math.Abs(minutes - Math.Round(minutes)) < 0.05)
            {
                int whole = (int)Math.Round(minutes);
                return whole == 1 ? "1 minute" : whole + " minutes";
            }
            return minutes.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " minutes";
        }

        private static string Percent(float fraction)
        {
            return ((int)Math.Round(fraction * 100f)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The notice shown for an effect.
        /// </summary>
        public static string Describe(PizzaEffect effect, float duration, float magnitude)
        {
            switch (effect)
            {
                case PizzaEffect.Speed:
                    // Speed's magnitude is a multiplier, so 1.25 reads "+25%". Shrink's is a size
                    // fraction, and Poison's is already a percentage.
                    return "You have +" + Percent(magnitude - 1f) + "% speed for " + Duration(duration);
                case PizzaEffect.Teleport:
                    return "You were teleported to a random location";
                case PizzaEffect.Shrink:
                    return "You shrank to " + Percent(magnitude) + "% size for " + Duration(duration);
                case PizzaEffect.DoubleJump:
                    return "You can now double jump";
                case PizzaEffect.Heal:
                    return "You are fully healed";
                case PizzaEffect.Poison:
                    return "You took " + ((int)Math.Round(magnitude)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "% damage";
                case PizzaEffect.Stamina:
                    return "You have unlimited stamina for " + Duration(duration);
                case PizzaEffect.Mimic:
                    return "You became a mimic";
                default:
                    return "Something happened";
            }
        }
    }
}
