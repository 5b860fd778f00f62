/*
 * Harmony hooks that connect the game's own methods to the pizza code. They set up assets after
 * StartOfRound.Awake, apply the value range before scrap spawns, register pizza items on Start and
 * eat them on activation, pull held items in for shrunk holders, and forward local-player updates
 * and refused jumps. Most hooks return early when PizzaManager.Instance is null, and most failures
 * are logged instead of rethrown, so the game's own method still finishes.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace PoisonMysteryPizza
{
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        static void StartOfRoundAwake(StartOfRound __instance)
        {
            PizzaAssets.LateSetup(__instance);
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        [HarmonyPrefix]
        static void BeforeSpawnScrap(RoundManager __instance)
        {
            // Runs as a prefix, so the range is in place before this level's scrap is rolled.
            try { PizzaAssets.ApplyValueRange(__instance.scrapValueMultiplier); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Could not set the pizza value range: {e.Message}"); }
        }

        [HarmonyPatch(typeof(GrabbableObject), "Start")]
        [HarmonyPostfix]
        static void ItemStarted(GrabbableObject __instance)
        {
            // A pizza is recognised by reference equality with ItemDef.
            if (__instance.itemProperties != PizzaAssets.ItemDef || PizzaManager.Instance == null) return;
            try { PizzaManager.Instance.RegisterPizza(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Could not register a pizza: {e.Message}"); }
        }

        [HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
        [HarmonyPostfix]
        static void ItemUsed(GrabbableObject __instance, bool buttonDown)
        {
            // Only the press is handled, not the release.
            if (!buttonDown || __instance.itemProperties != PizzaAssets.ItemDef
                || PizzaManager.Instance == null) return;
            try { PizzaManager.Instance.RequestEat(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError($"Eating the pizza failed: {e}"); }
        }

        // A held item is placed at its parent every LateUpdate with the full position offset, so
        // for a shrunk holder the offset is scaled down afterwards.
        [HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
        [HarmonyPostfix]
        static void ItemLateUpdate(GrabbableObject __instance)
        {
            // Checked first because this runs every frame for every item.
            if (!PizzaManager.AnyShrunk) return;
            var holder = __instance.playerHeldBy;
            if (holder == null || __instance.parentObject == null || __instance.itemProperties == null
                || PizzaManager.Instance == null) return;
            if (!PizzaManager.Instance.IsScaledItem(__instance)) return;

            var scale = PizzaManager.Instance.ScaleOf(holder);
            // Near full size the game's own placement stands; at scale 0.5 the offset is halved.
            if (scale > 0.999f) return;

            __instance.transform.position = __instance.parentObject.position
                + __instance.parentObject.rotation * (__instance.itemProperties.positionOffset * scale);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        static void PlayerUpdated(PlayerControllerB __instance)
        {
            var sor = StartOfRound.Instance;
            // Only the local player's updates are forwarded.
            if (sor == null || __instance != sor.localPlayerController || PizzaManager.Instance == null) return;
            PizzaManager.Instance.LocalPlayerUpdated(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        [HarmonyPrefix]
        static void BeforeJump(PlayerControllerB __instance, out bool __state)
        {
            // Harmony passes this pre-call isJumping value to the postfix as __state.
            __state = __instance.isJumping;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        [HarmonyPostfix]
        static void AfterJump(PlayerControllerB __instance, bool __state)
        {
            // Only a jump the game itself refused, while not already jumping.
            if (__state || __instance.isJumping) return;

            var sor = StartOfRound.Instance;
            if (sor == null || __instance != sor.localPlayerController || PizzaManager.Instance == null) return;

            // Reached only when the game itself started no jump.
            try { PizzaManager.Instance.TryAirJump(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Double jump failed: {e.Message}"); }
        }
    }
}
