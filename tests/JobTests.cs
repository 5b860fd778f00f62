/*
 * Checks the plug-in's jobs end to end through the World fixture: binding the config file,
 * building and registering the pizza, borrowing from a donor item, valuing pizzas, eating,
 * stomping on shrunk players, HUD messages, sounds, and clearing effects. Each test starts with
 * NewRound and then drives time with Session.Run or Session.Frame. Console commands go through
 * Session.Execute, and results are read from game objects and the Log. Tests that change static
 * state, such as a config value or the HUD fallback flag, put it back, because that state outlives
 * the test.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using LethalLib.Modules;
using PoisonMysteryPizza;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    /// <summary>One test a job of the design, through the plug-in as the example loads it.</summary>
    public class JobTests
    {
        [Fact]
        public void StartBindsConfigBuildsAndRegistersThePizza()
        {
            NewRound(PizzaEffect.Heal);
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
            // Counts lines shaped like "Name = " at a line start. Comment lines begin with '#', so
            // this is the number of bound settings, 32.
            Assert.Equal(32, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            // Line endings are normalised first, so the range comment directly above Price matches
            // on any platform.
            Assert.Contains("# Acceptable value range: From 0 to 10000\nPrice = 300", cfg.Replace("\r", ""));

            // The mesh is built with 533 vertices, and the icon's width of 32 comes from a PNG
            // that is really decoded.
            Assert.Equal(533, PizzaAssets.Prefab.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.Equal(32, PizzaAssets.ItemDef.itemIcon.texture.width);
            Assert.Equal("Poison mystery pizza", PizzaAssets.Prefab.GetComponentInChildren<ScanNodeProperties>(true).headerText);
            // Assert.Single also proves the item was registered exactly once in each list: as
            // scrap with rarity 25 on all level types, and in the shop at 300.
            var scrap = Assert.Single(Items.scrapItems, s => s.item == PizzaAssets.ItemDef);
            Assert.Equal((25, Levels.LevelTypes.All), (scrap.rarity, scrap.spawnLevels));
            var shop = Assert.Single(Items.shopItems, s => s.item == PizzaAssets.ItemDef);
            Assert.Equal(300, shop.price);
            Assert.StartsWith("POISON MYSTERY PIZZA", shop.itemInfo.displayText);
            Assert.NotNull(Object.FindObjectOfType<PizzaManager>());
            // The Awake lookup uses AccessTools.all so it finds the method whatever its
            // visibility. A patch must be attached to it.
            Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(typeof(StartOfRound).GetMethod("Awake", HarmonyLib.AccessTools.all)));
        }

        [Fact]
        public void LateSetupBorrowsFromTheDonorItem()
        {
            NewRound(PizzaEffect.Heal);
            Item cube = Session.Round.allItemsList.itemsList.First(i => i.itemName == "Toy cube");
            // The grab and drop sounds are the Toy cube's own clip objects.
            Assert.Same(cube.grabSFX, PizzaAssets.ItemDef.grabSFX);
            Assert.Same(cube.dropSFX, PizzaAssets.ItemDef.dropSFX);
            Assert.Equal("SFX", PizzaAssets.Prefab.GetComponent<AudioSource>().outputAudioMixerGroup.name);
            Material m = PizzaAssets.Prefab.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("PoisonMysteryPizzaMaterial", m.name);
            Assert.Equal("PoisonMysteryPizza_pizza.png", m.GetTexture("_BaseColorMap").name);
            // The pizza has no normal map and its keyword is off, while the donor's material still
            // has the keyword on, so the pizza's material is a separate copy.
            Assert.Null(m.GetTexture("_NormalMap"));
            Assert.False(m.IsKeywordEnabled("_NORMALMAP"));
            // The donor's own material is left as it was.
            Assert.True(cube.spawnPrefab.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.IsKeywordEnabled("_NORMALMAP"));
        }

        [Fact]
        public void LevelScrapIsWorthMinToMaxAndKeepsItsValue()
        {
            NewRound(PizzaEffect.Heal);
            PizzaConfig.MinValue.Value = 30;
            PizzaConfig.MaxValue.Value = 60;
            Session.Execute("scrap 60");
            int[] values = Object.FindObjectsOfType<GrabbableObject>().Select(g => g.scrapValue).ToArray();
            Assert.Equal(60, values.Length);
            Assert.All(values, v => Assert.InRange(v, 30, 60));
            // With 60 values over 30..60, at least one must fall in each end band of four values
            // (30..33 and 57..60), showing the whole range is used.
            Assert.Contains(values, v => v <= 33);
            Assert.Contains(values, v => v >= 57);
            // 16 s later no value may have changed.
            Session.Run(16f);
            Assert.Equal(values, Object.FindObjectsOfType<GrabbableObject>().Select(g => g.scrapValue));
        }

        [Fact]
        public void BoughtPizzaGetsItsValueAfterOneAndAHalfSeconds()
        {
            NewRound(PizzaEffect.Heal);
            PizzaConfig.MinValue.Value = 30;
            PizzaConfig.MaxValue.Value = 60;
            Session.Execute("buy");
            Session.Run(1.4f);
            GrabbableObject pizza = Object.FindObjectOfType<GrabbableObject>();
            // At 1.4 s the value is still 0. By 1.6 s it has been set, and the scan node's subtext
            // shows it.
            Assert.Equal(0, pizza.scrapValue);
            Session.Run(0.2f);
            Assert.InRange(pizza.scrapValue, 30, 60);
            Assert.Equal("Value: $" + pizza.scrapValue, pizza.GetComponentInChildren<ScanNodeProperties>(true).subText);
        }

        [Fact]
        public void EatingDespawnsThePizzaAndAppliesTheRolledEffect()
        {
            NewRound(PizzaEffect.Heal);
            GrabbableObject pizza = BuyAndGrab();
            ulong id = pizza.NetworkObjectId;
            Local.health = 40;
            Session.Execute("eat");
            Session.Run(0.05f);
            // The network object is gone from the spawned list, the pizza compares equal to null
            // once destroyed, and the player's hands are empty.
            Assert.False(NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(id));
            Assert.True(pizza == null);
            Assert.Null(Local.currentlyHeldObjectServer);
            // Heal was the rolled effect, so health goes from 40 back to 100.
            Assert.Equal(100, Local.health);
            Assert.Contains("Host ate a pizza: Heal", Log.ToString());
            // Releasing the button, or pressing on another item, eats nothing.
            Local.health = 40;
            GrabbableObject next = BuyAndGrab();
            next.ItemActivate(true, false);
            Session.Run(0.05f);
            Assert.Equal(40, Local.health);
        }

        [Fact]
        public void StompSquashesAShrunkPlayerAfterTheGraceTime()
        {
            NewRound(PizzaEffect.Shrink);
            PizzaConfig.ShrinkScale.Value = 0.1f;
            PizzaConfig.StompGraceSeconds.Value = 2f;
            PlayerControllerB other = Session.Round.allPlayerScripts[1];
            // Player 1 is made player-controlled so it can act as the walker.
            other.isPlayerControlled = true;
            BuyAndEat();
            Assert.True(PizzaManager.AnyShrunk);

            // Inside the grace time, and later too high above, a pass does nothing.
            WalkOver(other, 0f);
            Assert.False(Local.isPlayerDead);
            Session.Run(2f);
            WalkOver(other, 1f);
            Assert.False(Local.isPlayerDead);

            WalkOver(other, 0f);
            Assert.True(Local.isPlayerDead);
            Assert.Equal(CauseOfDeath.Crushing, Local.causeOfDeath);
            int blood = Session.Round.bloodObjectsContainer.childCount;
            // The number of blood decals falls between one and the configured maximum.
            Assert.InRange(blood, 1, PizzaConfig.BloodDecals.Value);
            Assert.True(Local.deadBody.bloodied);
            Assert.Contains("plays BloodGore", Log.ToString());

            // Going into orbit removes the decals after one frame.
            Session.Execute("orbit");
            Session.Run(0.05f);
            Assert.Equal(0, Session.Round.bloodObjectsContainer.childCount);
        }

        // Moves another player across the local one, a little each frame, at the given height.
        private static void WalkOver(PlayerControllerB other, float height)
        {
            Vector3 at = Local.transform.position;
            // Steps of 0.05 from -1.5 to 1.5 give about sixty frames, passing straight over the
            // local player at an x offset of 0.
            for (float x = -1.5f; x <= 1.5f; x += 0.05f)
            {
                other.transform.position = at + new Vector3(x, height, 0f);
                Session.Frame();
            }
        }

        [Fact]
        public void HudMessageShowsACopyOfTheHudLineAndFades()
        {
            NewRound(PizzaEffect.DoubleJump);
            PizzaConfig.MessageSeconds.Value = 3f;
            BuyAndEat();
            TextMeshProUGUI copy = Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.text.Length > 0);
            // The copy starts at full alpha with font size 30, under the same parent as the HUD
            // container.
            Assert.Equal(("You can now double jump", 1f), (copy.text, copy.alpha));
            Assert.Equal(30f, copy.fontSize);
            Assert.Same(HUDManager.Instance.HUDContainer.transform.parent, copy.transform.parent);
            Session.Run(2.8f);
            // With a 3 s message it is partly faded at 2.8 s, and by 3.1 s its object is hidden.
            Assert.InRange(copy.alpha, 0.01f, 0.99f);
            Session.Run(0.3f);
            Assert.False(copy.gameObject.activeSelf);
        }

        [Fact]
        public void HudMessageFallsBackToPlainTextWithoutAHudLine()
        {
            NewRound(PizzaEffect.DoubleJump);
            // An empty controlTipLines array leaves no HUD line to copy, so the text is drawn
            // through GUI.Label instead. A red channel above 0 shows a visible colour was given.
            HUDManager.Instance.controlTipLines = new TextMeshProUGUI[0];
            BuyAndEat();
            try
            {
                Assert.Contains(GUI.Drawn, l => l.text == "You can now double jump" && l.color.r > 0f);
                Assert.Contains("HUD text unavailable", Log.ToString());
                Session.Run(3.5f);
                // After 3.5 s the fallback has stopped drawing, so the last frame drew no labels.
                Assert.Empty(GUI.Drawn);
            }
            finally
            {
                // The fallback is kept for the rest of the process; the other tests want the copy.
                typeof(HudMessage).GetField("_useFallback", HarmonyLib.AccessTools.all).SetValue(null, false);
            }
        }

        [Fact]
        public void SoundsBesideThePluginAreLoadedAndPlayed()
        {
            NewRound(PizzaEffect.Poison);
            AudioClip[] clips = { PizzaAssets.Chimp, PizzaAssets.TinyScream, PizzaAssets.Regrow, PizzaAssets.YeahBaby, PizzaAssets.Barf };
            Assert.Equal(new[] { "chimp", "TinyScream", "ohhellyeahglrop", "yeahbaby", "barf" }, clips.Select(c => c.name));
            // Each sound is a quarter of a second long.
            Assert.All(clips, c => Assert.Equal(0.25f, c.length, 3));
            PizzaConfig.SoundVolume.Value = 0.5f;
            BuyAndEat();
            // Poison plays barf on the eater's object, Player 0, at the configured volume of 0.5.
            Assert.Contains("Player 0 plays barf at volume 0.5", Log.ToString());
            // The volume is put back because config values outlive the test.
            PizzaConfig.SoundVolume.Value = 1f;
        }

        [Fact]
        public void LeavingTheRoundForgetsEveryEffect()
        {
            NewRound(PizzaEffect.Shrink);
            BuyAndEat();
            Assert.True(PizzaManager.AnyShrunk);
            NewRound(PizzaEffect.Speed);
            // NewRound ends the shrink, clearing the flag and returning the scale to 1.
            Assert.False(PizzaManager.AnyShrunk);
            Assert.Equal(1f, Local.transform.localScale.y);
            // A fresh session applies effects from scratch.
            PizzaConfig.SpeedMultiplier.Value = 1.5f;
            BuyAndEat();
            Assert.Equal(6.9f, Local.movementSpeed, 3);
        }

        [Fact]
        public void DyingShrunkEndsEffectsWithAScream()
        {
            NewRound(PizzaEffect.Speed);
            PizzaConfig.SpeedMultiplier.Value = 2f;
            BuyAndEat();
            // Only Shrink can roll next, so the second eat shrinks the player while the 2× speed
            // boost is still running.
            PizzaConfig.Weights[(int)PizzaEffect.Speed].Value = 0;
            PizzaConfig.Weights[(int)PizzaEffect.Shrink].Value = 1;
            BuyAndEat();
            Local.KillPlayer(Vector3.zero);
            Session.Run(0.05f);
            // A frame after death the speed is back to the base 4.6 and the scale to 1. The scream
            // plays from the HUDManager object.
            Assert.Equal(4.6f, Local.movementSpeed, 3);
            Assert.Equal(1f, Local.transform.localScale.y);
            Assert.False(PizzaManager.AnyShrunk);
            Assert.Contains("HUDManager plays TinyScream", Log.ToString());
        }
    }
}
