/*
 * Runs each pizza effect through the shared World fixture. NewRound starts a round with the named
 * effect to be rolled, and the test sets the PizzaConfig values it relies on. BuyAndEat then has
 * the local host buy and eat a pizza, so the effect lands on Local. Session.Run advances game time
 * to check when an effect ends, and Log gathers console prints such as sounds and screen shakes.
 * PizzaConfig entries are static, so each test sets the values it depends on before eating.
 */
using System.Linq;
using GameNetcodeStuff;
using PoisonMysteryPizza;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    /// <summary>Each effect as the host applies it to its own player, and the roll's fallbacks.</summary>
    public class EffectTests
    {
        [Fact]
        public void SpeedReplacesARunningBoostAndEndsOnTime()
        {
            NewRound(PizzaEffect.Speed);
            PizzaConfig.SpeedSeconds.Value = 10f;
            PizzaConfig.SpeedMultiplier.Value = 1.5f;
            BuyAndEat();
            // Base speed is 4.6, the value it returns to at the end, so a 1.5 boost gives 6.9. The
            // second eat at 2 gives 9.2 rather than 13.8, so the new boost replaces the running
            // one instead of multiplying it.
            Assert.Equal(6.9f, Local.movementSpeed, 3);
            PizzaConfig.SpeedMultiplier.Value = 2f;
            BuyAndEat();
            Assert.Equal(9.2f, Local.movementSpeed, 3);
            // The message may end up in the log or in a HUD text object, so both are searched.
            Assert.Contains("You have +100% speed for 10 seconds", Log.ToString() + HudText());
            Session.Run(10.1f);
            Assert.Equal(4.6f, Local.movementSpeed, 3);
        }

        /// <summary>
        /// Joins the text of every TextMeshProUGUI in the scene with '|', so one Contains covers
        /// all HUD lines at once.
        /// </summary>
        private static string HudText() => string.Join("|", Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text));

        [Fact]
        public void TeleportStaysOnThePlayersSideUnlessAnywhere()
        {
            NewRound(PizzaEffect.Teleport);
            PizzaConfig.TeleportAnywhere.Value = false;
            Local.isInsideFactory = true;
            BuyAndEat();
            // Inside nodes are 38..44 along x, and the spot is within 8 of one.
            Assert.InRange(Local.transform.position.x, 29.9f, 52.1f);
            Assert.True(Local.isInsideFactory);
            // The reverb trigger is switched to match the side the player lands on.
            Assert.Equal("Reverb Inside", Local.currentAudioTrigger.name);
            Assert.Contains("screen shake Small", Log.ToString());

            Local.isInsideFactory = false;
            BuyAndEat();
            Assert.InRange(Local.transform.position.x, -22.1f, -1.9f);
            Assert.False(Local.isInsideFactory);
            Assert.Equal("Reverb Outside", Local.currentAudioTrigger.name);
        }

        [Fact]
        public void RollFallsBackToHealWhenNothingElseCanHappen()
        {
            // In orbit, teleport and mimic are left out.
            NewRound(PizzaEffect.Teleport);
            // Mimic is given weight too, so the roll has two candidates, and orbit bars both of
            // them. Health going from 30 to 100 with the position unchanged shows Heal was used
            // instead.
            PizzaConfig.Weights[(int)PizzaEffect.Mimic].Value = 1;
            Session.Execute("orbit");
            Local.health = 30;
            Vector3 before = Local.transform.position;
            BuyAndEat();
            Assert.Equal(100, Local.health);
            Assert.Equal(before, Local.transform.position);

            // No node to go to, and no weight at all.
            NewRound(PizzaEffect.Teleport);
            // Emptying both node lists leaves Teleport nowhere to land, so the roll again falls
            // back to Heal.
            RoundManager.Instance.insideAINodes = RoundManager.Instance.outsideAINodes = new GameObject[0];
            Local.health = 30;
            BuyAndEat();
            Assert.Equal(100, Local.health);
            // With Teleport's weight also at zero no effect has any weight, yet Heal still
            // applies. Across all three eats the log never names Teleport.
            PizzaConfig.Weights[(int)PizzaEffect.Teleport].Value = 0;
            Local.health = 30;
            BuyAndEat();
            Assert.Equal(100, Local.health);
            Assert.DoesNotContain("Teleport", Log.ToString());
        }

        [Fact]
        public void ShrinkScalesThePlayerAndTheirItemsThenRegrows()
        {
            NewRound(PizzaEffect.Shrink);
            PizzaConfig.ShrinkScale.Value = 0.5f;
            PizzaConfig.ShrinkSeconds.Value = 5f;
            BuyAndEat();
            // The item is grabbed after shrinking, so items picked up while small must be scaled
            // as well.
            GrabbableObject held = BuyAndGrab();
            Session.Run(0.05f);
            // At scale 0.5 the near clip plane halves from 0.2 to 0.1, and the step offset is
            // divided by the scale, going from 0.4 to 0.8. Voice pitch rises to 1.35.
            Assert.Equal(0.5f, Local.transform.localScale.y);
            Assert.Equal(0.1f, Local.gameplayCamera.nearClipPlane, 4);
            Assert.Equal(0.8f, Local.thisController.stepOffset, 4);
            Assert.Equal(1.35f, SoundManager.Instance.playerVoicePitchTargets[0], 4);
            Assert.Equal(0.5f, held.transform.localScale.y);
            Transform hand = Local.localItemHolder;
            // The held item must sit at the hand plus the item's hold offset, scaled by 0.5 and
            // turned by the hand's rotation.
            Vector3 want = hand.position + hand.rotation * (PizzaAssets.ItemDef.positionOffset * 0.5f);
            Assert.True((want - held.transform.position).magnitude < 1e-4f);
            Assert.Contains("plays chimp", Log.ToString());

            // After the 5 s duration every value returns to its normal size and the regrow sound
            // plays.
            Session.Run(5f);
            Assert.Equal(1f, Local.transform.localScale.y);
            Assert.Equal(0.2f, Local.gameplayCamera.nearClipPlane, 4);
            Assert.Equal(0.4f, Local.thisController.stepOffset, 4);
            Assert.Equal(1f, SoundManager.Instance.playerVoicePitchTargets[0]);
            Assert.Equal(1f, held.transform.localScale.y);
            Assert.Contains("plays ohhellyeahglrop", Log.ToString());
        }

        [Fact]
        public void DoubleJumpGivesOneAirJumpPerTimeOffTheGround()
        {
            NewRound(PizzaEffect.DoubleJump);
            BuyAndEat();
            // Runs twice to show the air jump is granted again after each landing.
            for (int landing = 0; landing < 2; landing++)
            {
                Local.Jump_performed();
                Session.Run(0.4f);
                Assert.False(Local.thisController.isGrounded);
                // The second press, made in the air, sets the fall value to the full jump force.
                // The third press, 0.2 s later, must do nothing, so the fall value has decayed
                // below jumpForce - 1.
                Local.Jump_performed();
                Assert.Equal(Local.jumpForce, Local.fallValue);
                Session.Run(0.2f);
                Local.Jump_performed();
                Assert.True(Local.fallValue < Local.jumpForce - 1f);
                Session.Run(2f);
                Assert.True(Local.thisController.isGrounded);
            }
        }

        [Fact]
        public void PoisonTakesAPercentAndKillsOnlyWhenAllowed()
        {
            NewRound(PizzaEffect.Poison);
            PizzaConfig.PoisonDamage.Value = 35;
            PizzaConfig.PoisonCanKill.Value = false;
            BuyAndEat();
            // 35 taken from 100 health leaves 65.
            Assert.Equal(65, Local.health);
            Local.health = 20;
            BuyAndEat();
            // From 20, losing 35 would go below zero, so with killing off the player is held at 1
            // and stays alive.
            Assert.Equal((1, false), (Local.health, Local.isPlayerDead));
            PizzaConfig.PoisonCanKill.Value = true;
            Local.health = 20;
            BuyAndEat();
            Assert.True(Local.isPlayerDead);
        }

        [Fact]
        public void HealRestoresFullHealth()
        {
            NewRound(PizzaEffect.Heal);
            Local.health = 10;
            Local.MakeCriticallyInjured(true);
            BuyAndEat();
            // Heal also clears the critical injury and heavy bleeding set by
            // MakeCriticallyInjured.
            Assert.Equal((100, false, false), (Local.health, Local.criticallyInjured, Local.bleedingHeavily));
        }

        [Fact]
        public void StaminaHoldsTheSprintMeterFullUntilItEnds()
        {
            NewRound(PizzaEffect.Stamina);
            PizzaConfig.StaminaSeconds.Value = 5f;
            BuyAndEat();
            Session.Execute("sprint 10");
            Session.Run(4.5f);
            // Sprinting for 10 s would drain the meter, yet at 4.5 s it is still full. At 6.5 s,
            // past the 5 s effect, it has started to drop.
            Assert.Equal((1f, false), (Local.sprintMeter, Local.isExhausted));
            Session.Run(2f);
            Assert.True(Local.sprintMeter < 0.9f);
        }

        [Fact]
        public void MimicKillsTheEaterAndSpawnsAMaskedWhereTheyAte()
        {
            NewRound(PizzaEffect.Mimic);
            Local.isInsideFactory = true;
            Local.currentSuitID = 3;
            Vector3 at = Local.transform.position;
            BuyAndEat();
            Assert.True(Local.isPlayerDead);
            Assert.Equal(CauseOfDeath.Suffocation, Local.causeOfDeath);
            // The masked enemy appears after a short delay, so a fifth of a second is run before
            // looking for it.
            Session.Run(0.2f);
            MaskedPlayerEnemy masked = Object.FindObjectOfType<MaskedPlayerEnemy>();
            Assert.Same(Local, masked.mimickingPlayer);
            Assert.Same(masked, Local.redirectToEnemy);
            // Suit 3 is copied, and isOutside is false because the eater was inside the factory.
            Assert.Equal((3, false, true), (masked.suit, masked.isOutside, masked.shownToPlayers));
            Assert.Contains(masked.maskType, new[] { 4, 5 });
            Assert.True((masked.transform.position - at).magnitude < 1e-4f);
            Assert.False(Local.deadBody.gameObject.activeSelf);
        }
    }
}
