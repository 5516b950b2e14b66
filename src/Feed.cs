/*
 * Lets the player pick which animal food the bucket shows. Feed gathers the prefab names of every
 * food that a tameable creature's MonsterAI eats, keeps them until Init drops them, and hands them
 * to FoodLooks to create their config sections. The chosen name is stored in the player's custom
 * data. A Harmony prefix on the inventory right click uses these checks to replace the normal
 * action with the choice while the bucket is equipped.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PetBucket;

/// <summary>
/// Choice of the animal food that goes into the bucket.
/// </summary>
internal static class Feed
{
    private const string SelectedKey = "PetBucket_feed";

    private static HashSet<string>? _foods;

    /// <summary>ZNetScene prefab names of the animal foods (the .name of their ItemDrop), gathered once.</summary>
    private static HashSet<string> Foods
    {
        get
        {
            if (_foods != null)
            {
                return _foods;
            }

            HashSet<string> foods = [];

            // Before the scene exists, an empty set is returned without caching it, so a later
            // access gathers again.
            if (ZNetScene.instance == null)
            {
                return foods;
            }

            List<string> log = [];

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                // Young creatures are only logged together with the form they grow into.
                Growup? growup = prefab.GetComponent<Growup>();

                // Young forms are only logged here and add no foods unless they pass the tameable
                // check below themselves.
                if (growup != null && prefab.GetComponent<BaseAI>() != null && growup.m_grownPrefab != null)
                {
                    log.Add(prefab.name + " (young " + prefab.GetComponent<BaseAI>().GetType().Name + ") -> " + growup.m_grownPrefab.name);
                }

                if (prefab.GetComponent<Tameable>() == null)
                {
                    continue; // only tameable creatures add their foods
                }

                if (prefab.GetComponent<MonsterAI>() is { } monsterAI && monsterAI.m_consumeItems != null)
                {
                    List<string> animalFoods = [];

                    foreach (ItemDrop food in monsterAI.m_consumeItems)
                    {
                        if (food != null)
                        {
                            // A set, so a food eaten by several creatures is kept once.
                            foods.Add(food.gameObject.name);
                            animalFoods.Add(food.gameObject.name);
                        }
                    }

                    log.Add(prefab.name + ": " + string.Join(", ", animalFoods));
                }
            }

            Plugin.Logger.LogInfo("Tamed creatures and young ones:\n  " + string.Join("\n  ", log));

            _foods = foods;

            Plugin.Logger.LogInfo($"{foods.Count} animal foods: {string.Join(", ", foods)}");

            // Creates the config sections of any food that has none yet.
            FoodLooks.Register(foods);

            return _foods;
        }
    }

    /// <summary>Drops the cache and gathers the set again right away.</summary>
    public static void Init()
    {
        _foods = null;
        _ = Foods;
    }

    public static bool IsFood(ItemDrop.ItemData item)
    {
        // Compares by drop prefab name, the same name Register used for the config sections.
        return item.m_dropPrefab != null && Foods.Contains(item.m_dropPrefab.name);
    }

    public static bool HasBucketEquipped(Player player)
    {
        foreach (ItemDrop.ItemData equipped in player.GetInventory().GetEquippedItems())
        {
            if (equipped.m_dropPrefab != null && equipped.m_dropPrefab.name == Bucket.PrefabName)
            {
                return true;
            }
        }

        return false;
    }

    public static string? GetSelected(Player player)
    {
        return player.m_customData.TryGetValue(SelectedKey, out string? selected) ? selected : null;
    }

    /// <summary>Chooses which food goes in.</summary>
    public static void Select(Player player, ItemDrop.ItemData item)
    {
        // Stores the drop prefab name, which GetSelected later returns. The ! relies on IsFood
        // having checked the drop prefab for null.
        player.m_customData[SelectedKey] = item.m_dropPrefab!.name;

        player.Message(MessageHud.MessageType.Center, "$msg_petbucket_feed " + item.m_shared.m_name);
    }
}

/// <summary>
/// With the bucket equipped, right clicking an animal food in the own inventory chooses it for the
/// bucket instead of the normal right click action.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
internal static class FeedSelectPatch
{
    private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;

        // Only right clicks in the local player's own inventory grid are considered, and every
        // other grid keeps its normal action.
        if (item == null || player == null || grid.GetInventory() != player.GetInventory())
        {
            return true;
        }

        if (!Feed.HasBucketEquipped(player) || !Feed.IsFood(item))
        {
            return true;
        }

        Feed.Select(player, item);

        // Returning false skips the original method, so the normal right click action does not
        // run.
        return false;
    }
}
