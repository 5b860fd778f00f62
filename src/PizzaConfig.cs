/*
 * Binds every tunable setting to BepInEx config entries and holds them in static fields for the
 * rest of the plugin. Bind has to run before anything reads those fields, because each one stays
 * null until then. Most entries carry an AcceptableValueRange, and the held-item offsets are
 * stored as text and turned into vectors by ParseVector. The effect weights are built in a loop,
 * one entry per name in a fixed list.
 */
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace PoisonMysteryPizza
{
    // Every config entry, so the rest of the code isn't left reading .Value off several classes.
    internal static class PizzaConfig
    {
        /// <summary>
        /// Read by PizzaAssets for the item's creditsWorth and the shop price.
        /// </summary>
        public static ConfigEntry<int> Price;
        /// <summary>
        /// Passed together with MaxValue to PizzaLogic.RawValueRange by
        /// PizzaAssets.ApplyValueRange.
        /// </summary>
        public static ConfigEntry<int> MinValue;
        public static ConfigEntry<int> MaxValue;
        // Spawn weight as scrap on every moon.
        public static ConfigEntry<int> ScrapRarity;
        /// <summary>
        /// PizzaAssets converts this into the game's weight scale rather than using it directly.
        /// </summary>
        public static ConfigEntry<float> WeightLb;
        /// <summary>
        /// Kept as "x,y,z" text; these two entries are only usable through ParseVector.
        /// </summary>
        public static ConfigEntry<string> HeldPositionOffset;
        public static ConfigEntry<string> HeldRotationOffset;

        // Effect randomizer: relative weight of each eat outcome. Equal weights give equal odds.
        // Set one to 0 to never receive that effect. Host-only.
        public static ConfigEntry<int>[] Weights;

        // Stat-changing effects
        public static ConfigEntry<float> SpeedMultiplier;
        public static ConfigEntry<float> SpeedSeconds;
        public static ConfigEntry<float> ShrinkScale;
        public static ConfigEntry<float> ShrinkSeconds;
        public static ConfigEntry<float> StaminaSeconds;
        public static ConfigEntry<int> PoisonDamage;
        public static ConfigEntry<bool> PoisonCanKill;
        public static ConfigEntry<bool> TeleportAnywhere;

        // Tiny player rules
        public static ConfigEntry<bool> StompEnabled;
        public static ConfigEntry<float> StompRadius;
        public static ConfigEntry<float> StompGraceSeconds;
        public static ConfigEntry<int> BloodDecals;
        public static ConfigEntry<float> BloodSize;
        public static ConfigEntry<float> BloodRadius;
        public static ConfigEntry<float> TinyVoicePitch;

        // Display and sound
        public static ConfigEntry<float> MessageSeconds;
        public static ConfigEntry<float> SoundVolume;

        /// <summary>
        /// Assigns every field above; the section and key strings are the names shown in the config
        /// file, so renaming them would leave existing settings behind.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Price = cfg.Bind("Item", "Price", 300, new ConfigDescription("Store price in credits.", new AcceptableValueRange<int>(0, 10000)));
            MinValue = cfg.Bind("Item", "MinValue", 100, new ConfigDescription("Lowest scrap value.", new AcceptableValueRange<int>(0, 10000)));
            MaxValue = cfg.Bind("Item", "MaxValue", 200, new ConfigDescription("Highest scrap value.", new AcceptableValueRange<int>(0, 10000)));
            ScrapRarity = cfg.Bind("Item", "ScrapRarity", 25, new ConfigDescription("Spawn weight as scrap on every moon. Common vanilla scrap is around 20-60. 0 = never found as scrap.", new AcceptableValueRange<int>(0, 1000)));
            WeightLb = cfg.Bind("Item", "WeightLb", 2f, new ConfigDescription("Carry weight in pounds.", new AcceptableValueRange<float>(0f, 100f)));
            HeldPositionOffset = cfg.Bind("Item", "HeldPositionOffset", "0.02,0.1,-0.1", "Position of the pizza in the hand (x,y,z).");
            HeldRotationOffset = cfg.Bind("Item", "HeldRotationOffset", "-90,0,0", "Rotation of the pizza in the hand (x,y,z degrees).");

            // The order of this list sets the index of each weight in Weights; reordering it would
            // change which entry each index reads.
            string[] effectNames = { "Speed", "Teleport", "Shrink", "DoubleJump", "Heal", "Poison", "Stamina", "Mimic" };
            Weights = new ConfigEntry<int>[effectNames.Length];
            for (int effect = 0; effect < effectNames.Length; effect++)
            {
                // The keys are built from the effect names, so each entry is named like
                // "SpeedWeight" or "MimicWeight", and each defaults to 1.
                Weights[effect] = cfg.Bind("Effect chances", effectNames[effect] + "Weight", 1, new ConfigDescription("Relative chance of the " + effectNames[effect] + " effect. All equal = equal chances. 0 = never. Host only.", new AcceptableValueRange<int>(0, 100)));
            }

            SpeedMultiplier = cfg.Bind("Effects", "SpeedMultiplier", 1.3f, new ConfigDescription("Movement speed multiplier (1.3 = +30%). Host only.", new AcceptableValueRange<float>(1f, 5f)));
            SpeedSeconds = cfg.Bind("Effects", "SpeedSeconds", 600f, new ConfigDescription("Length of the speed effect. Host only.", new AcceptableValueRange<float>(1f, 36000f)));
            ShrinkScale = cfg.Bind("Effects", "ShrinkScale", 0.1f, new ConfigDescription("Size while shrunk (0.1 = 10%). Host only.", new AcceptableValueRange<float>(0.05f, 0.9f)));
            ShrinkSeconds = cfg.Bind("Effects", "ShrinkSeconds", 120f, new ConfigDescription("Length of the shrink effect. Host only.", new AcceptableValueRange<float>(1f, 36000f)));
            StaminaSeconds = cfg.Bind("Effects", "StaminaSeconds", 300f, new ConfigDescription("Length of the unlimited stamina effect. Host only.", new AcceptableValueRange<float>(1f, 36000f)));
            PoisonDamage = cfg.Bind("Effects", "PoisonDamage", 50, new ConfigDescription("Damage of the poison effect, in percent of full health. Host only.", new AcceptableValueRange<int>(1, 100)));
            // Has no range because it is a plain true/false setting.
            PoisonCanKill = cfg.Bind("Effects", "PoisonCanKill", true, "If true the poison effect kills a player who has no more health than the damage. If false it leaves 1 health. Host only.");
            TeleportAnywhere = cfg.Bind("Effects", "TeleportAnywhere", true, "If true the teleport effect can send you anywhere on the moon, inside or outside. If false you stay on the side you are on. Host only.");

            StompEnabled = cfg.Bind("Tiny", "StompEnabled", true, "A shrunk player dies when a normal-sized player steps on them.");
            StompRadius = cfg.Bind("Tiny", "StompRadius", 0.45f, new ConfigDescription("How close (metres, horizontally) a walking player's feet must come to squash a shrunk player.", new AcceptableValueRange<float>(0.1f, 2f)));
            StompGraceSeconds = cfg.Bind("Tiny", "StompGraceSeconds", 2f, new ConfigDescription("Time after shrinking during which you cannot be squashed.", new AcceptableValueRange<float>(0f, 30f)));
            BloodDecals = cfg.Bind("Tiny", "BloodDecals", 30, new ConfigDescription("Number of blood splatters left when a shrunk player is squashed.", new AcceptableValueRange<int>(0, 80)));
            BloodSize = cfg.Bind("Tiny", "BloodSize", 2.2f, new ConfigDescription("Size of those splatters compared with the game's normal blood drops.", new AcceptableValueRange<float>(0.5f, 6f)));
            BloodRadius = cfg.Bind("Tiny", "BloodRadius", 1.8f, new ConfigDescription("How far (metres) the blood spreads.", new AcceptableValueRange<float>(0.2f, 6f)));
            TinyVoicePitch = cfg.Bind("Tiny", "TinyVoicePitch", 1.35f, new ConfigDescription("Voice chat pitch of a shrunk player. 1 = unchanged.", new AcceptableValueRange<float>(0.5f, 2f)));

            MessageSeconds = cfg.Bind("General", "MessageSeconds", 3f, new ConfigDescription("How long the effect text stays on screen.", new AcceptableValueRange<float>(0.5f, 20f)));
            SoundVolume = cfg.Bind("General", "SoundVolume", 1f, new ConfigDescription("Volume of the pizza effect sounds.", new AcceptableValueRange<float>(0f, 2f)));
        }

        // Parse "x,y,z" , falling back to a default when it's empty or wrong.
        public static Vector3 ParseVector(string text, Vector3 fallback)
        {
            // A null, empty or blank string gives the fallback.
            if (string.IsNullOrWhiteSpace(text)) return fallback;

            // The comma separates the parts, so decimal commas cannot be used; "1,5,2,3" splits
            // into four parts and gives the fallback.
            string[] parts = text.Split(',');
            if (parts.Length != 3) return fallback;

            float[] values = new float[3];
            for (int index = 0; index < 3; index++)
            {
                // InvariantCulture makes "0.02" parse the same way on every system locale; a
                // single bad part, as in "1,a,3", makes the whole result the fallback, while
                // spaces such as "1, 2, 3" are trimmed away.
                if (!float.TryParse(parts[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[index])) return fallback;
            }

            return new Vector3(values[0], values[1], values[2]);
        }
    }
}
