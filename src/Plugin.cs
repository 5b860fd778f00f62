using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PoisonMysteryPizza
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "PoisonMysteryPizza";
        public const string Name = "Poison Mystery Pizza";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            // The config comes first, because building the pizza reads its price, weight and
            // held offsets.
            PizzaConfig.Bind(Config);
            PizzaAssets.Build(Info.Location);
            PizzaAssets.Register();

            new Harmony(Guid).PatchAll();

            // Nothing else creates the manager. It lives across rounds, hidden from the scene.
            GameObject manager = new GameObject("PoisonMysteryPizzaManager");
            manager.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(manager);
            manager.AddComponent<PizzaManager>();

            Log.LogInfo(Name + " " + Version + " loaded.");
        }
    }
}
