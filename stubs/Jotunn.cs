/*
 * Stand-in for Jötunn: its prefab events and cache, custom items cloned from a game prefab with
 * their config and recipe, the item registration into ObjectDB, and a renderer that gives a blank
 * placeholder icon (no renderer is rebuilt here).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
    {
        public string Item { get; } = item;
        public int Amount { get; } = amount;
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public float Weight { get; set; }
        public RequirementConfig[] Requirements { get; set; } = [];
        public Sprite[] Icons { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(Managers.PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName));
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            // Only the name and icons are copied, whereas Jötunn's item config also applies the
            // description, the weight and the other fields that are set.
            shared.m_name = config.Name;
            shared.m_icons = config.Icons ?? shared.m_icons;
            Recipe = new Recipe { m_item = ItemDrop, m_craftingStation = config.CraftingStation };
            Recipe.m_resources.AddRange(config.Requirements.Select(r => (Managers.PrefabManager.Cache.GetPrefab<GameObject>(r.Item).GetComponent<ItemDrop>(), r.Amount)));
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static Action OnVanillaPrefabsAvailable;
        public static Action OnPrefabsRegistered;

        public static class Cache
        {
            internal static readonly List<GameObject> Prefabs = [];

            public static T GetPrefab<T>(string name) where T : UnityEngine.Object => Prefabs.Find(p => p.name == name) as T;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        public void AddItem(Entities.CustomItem item)
        {
            // The item is added at once, so ObjectDB.instance must exist, whereas Jötunn keeps the
            // item and registers it when the game's ObjectDB loads.
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(item.Recipe);
        }
    }

    public class RenderManager
    {
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public static RenderManager Instance { get; } = new();

        public Sprite Render(GameObject target, Quaternion rotation) => new() { name = target.name };
    }
}
