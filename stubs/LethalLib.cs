// Stand-in for LethalLib's modules: network prefabs registered with Netcode, and the scrap and shop
// lists that the game stand-in spawns and sells from. Not LethalLib: written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 0,
            ExperimentationLevel = 4,
            AssuranceLevel = 8,
            VowLevel = 16,
            OffenseLevel = 32,
            MarchLevel = 64,
            RendLevel = 128,
            DineLevel = 256,
            TitanLevel = 512,
            Vanilla = ExperimentationLevel | AssuranceLevel | VowLevel | OffenseLevel | MarchLevel | RendLevel | DineLevel | TitanLevel,
            Modded = 1024,
            All = Vanilla | Modded
        }
    }

    public static class NetworkPrefabs
    {
        /// <summary>An inactive prefab outside the scene, with a NetworkObject, known to Netcode.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            prefab.AddComponent<NetworkObject>();
            NetworkManager.AddPrefab(prefab);
            return prefab;
        }
    }

    public static class Items
    {
        public sealed class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public sealed class ShopItem
        {
            public Item item;
            public int price;
            public TerminalNode itemInfo;
        }

        public static readonly List<ScrapItem> scrapItems = new List<ScrapItem>();
        public static readonly List<ShopItem> shopItems = new List<ShopItem>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
        }

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            // The two buy nodes are ignored here, unlike LethalLib, which uses them for the
            // terminal's purchase entries; only the item, the price and the info node are kept.
            shopItems.Add(new ShopItem { item = shopItem, price = price < 0 ? shopItem.creditsWorth : price, itemInfo = itemInfo });
        }
    }
}
