using System;
using System.Collections.Generic;
using UnityEngine;

namespace PoisonMysteryPizza
{
    /// <summary>
    /// Blood decals scattered around a point. They are kept in a bounded list, and the oldest are
    /// destroyed as fresh ones are put down, so the number of decals cannot grow without limit.
    /// </summary>
    internal static class Blood
    {
        /// <summary>
        /// Upper bound on live decals. When a splatter pushes the total past it, the oldest are
        /// destroyed first.
        /// </summary>
        private const int MaxDecals = 400;

        private static readonly List<GameObject> Spawned = new List<GameObject>();

        public static int Count => Spawned.Count;

        public static void Splatter(Vector3 centre, int seed)
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return;

            PizzaManager.PlayAt(centre, sor.bloodGoreSFX, PizzaConfig.SoundVolume.Value);

            var count = PizzaConfig.BloodDecals.Value;
            var prefab = sor.playerBloodPrefab;
            if (count <= 0 || prefab == null) return;

            // Seeded, so the same seed always gives the same angles, distances, spins and sizes.
            var random = new System.Random(seed);
            var radius = PizzaConfig.BloodRadius.Value;
            var size = PizzaConfig.BloodSize.Value;

            var floors = sor.collidersAndRoomMaskAndDefault;
            var me = sor.localPlayerController;
            for (var i = 0; i < count; i++)
            {
                var angle = random.NextDouble() * Math.PI * 2;
                // Decal 0 always sits exactly at the centre. Raising to the power 1.4 bunches the
                // rest towards the middle: a roll of 0.5 lands at about 0.38 of the radius.
                var distance = i == 0 ? 0f : radius * (float)Math.Pow(random.NextDouble(), 1.4);
                // Starts 0.6 above the centre and casts 4 down, so only floor up to 3.4 below the
                // centre is found. Points with no floor are skipped, so fewer than the configured
                // count may appear.
                var from = centre + new Vector3((float)Math.Cos(angle) * distance, 0.6f,
                    (float)Math.Sin(angle) * distance);

                if (!Physics.Raycast(from, Vector3.down, out var hit, 4f, floors,
                    QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                try
                {
                    var decal = sor.bloodObjectsContainer != null
                        ? UnityEngine.Object.Instantiate(prefab, sor.bloodObjectsContainer)
                        : UnityEngine.Object.Instantiate(prefab);

                    var t = decal.transform;
                    var spin = Quaternion.Euler(0f, (float)(random.NextDouble() * 360), 0f);
                    // Makes the decal face straight down, turned about the vertical by the random
                    // spin.
                    t.rotation = Quaternion.LookRotation(Vector3.down, spin * Vector3.forward);
                    t.position = hit.point + Vector3.up * 0.45f;

                    // The game's own randomisation, so the decals aren't all identical.
                    if (me != null) me.RandomizeBloodRotationAndScale(t);

                    // The first decal, at the centre, is the largest.
                    var scale = size * (i == 0 ? 1.8f : 0.7f + (float)random.NextDouble() * 0.8f);
                    var l = t.localScale;
                    // Only x and y are scaled. z keeps whatever the game's randomisation left.
                    t.localScale = new Vector3(l.x * scale, l.y * scale, l.z);

                    decal.SetActive(true);
                    Spawned.Add(decal);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Could not place blood: {e.Message}");
                    // One failure ends the whole splatter rather than trying every remaining
                    // point.
                    break;
                }
            }

            // Trims from the front, oldest first. With 390 live and 20 new, the first 10 are
            // removed. Entries already destroyed elsewhere compare equal to null and are just
            // dropped.
            while (Spawned.Count > MaxDecals)
            {
                if (Spawned[0] != null) UnityEngine.Object.Destroy(Spawned[0]);
                Spawned.RemoveAt(0);
            }
        }

        public static void Clear()
        {
            for (var i = 0; i < Spawned.Count; i++)
            {
                if (Spawned[i] != null) UnityEngine.Object.Destroy(Spawned[i]);
            }
            Spawned.Clear();
        }

        /// <summary>Let go of decals without destroying them — for when their scene has been unloaded.</summary>
        public static void Forget() => Spawned.Clear();
    }
}
