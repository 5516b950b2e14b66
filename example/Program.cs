/*
 * Does the host's part: loads the plug-in as BepInEx does, starts the stand-in game, gives the
 * local player an equipped feed bucket, then right-clicks items and edits settings as the
 * arguments say, printing what the bucket shows after each one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

// Set before the plug-in is created, because its constructor places its .cfg file under
// Paths.ConfigPath.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
// The plug-in type is the first type in the PetBucket assembly that carries BepInPlugin, and First
// throws if there is none.
Type pluginType = Assembly.Load("PetBucket").GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)));
// AddComponent runs Awake, so the settings are bound and the Jötunn events are hooked before
// Game.Start raises those events.
BaseUnityPlugin plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
Game.Start();

GameObject prefab = ObjectDB.instance.GetItemPrefab("PetBucket".GetStableHashCode());
ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
// The ! assumes that the plug-in added a recipe for the bucket, since Find gives null otherwise.
Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == prefab.name)!;
Console.WriteLine($"Recipe at {recipe.m_craftingStation}: {string.Join(", ", recipe.m_resources.Select(r => $"{r.item.name} {r.amount}"))}");
Console.WriteLine($"Item {shared.m_name}: {shared.m_itemType}, pose {shared.m_animationState}, attack {shared.m_attack.m_attackAnimation} for {shared.m_attack.m_attackStamina} stamina, durability {shared.m_useDurability}, armour {shared.m_armor}");

Player player = new GameObject("Player").AddComponent<Player>();
Inventory inventory = player.GetInventory();
foreach (string name in new[] { "Wood", "LeatherScraps", "Carrot", "Raspberry", "Turnip", "RawMeat", "Blueberries" })
{
    inventory.AddItem(ObjectDB.instance.GetItemPrefab(name.GetStableHashCode()), 5);
}
player.EquipItem(inventory.AddItem(prefab, 1));
InventoryGrid grid = new(inventory);
InventoryGui gui = new();

foreach (string arg in args.Length > 0 ? args : ["Carrot", "Raspberry", "Food Raspberry.Count=5"])
{
    Console.WriteLine($"> {arg}");
    int eq = arg.IndexOf('=');
    if (eq > 0)
    {
        // As a user editing the file: the key's line in its section gets the new value.
        int dot = arg.LastIndexOf('.', eq);
        // For Food Raspberry.Count=5, eq is 20 and the last dot before it is at 14, so the section
        // is [Food Raspberry], the key is Count and the value is 5.
        string section = $"[{arg[..dot]}]", key = arg[(dot + 1)..eq];
        string[] lines = File.ReadAllLines(plugin.Config.ConfigFilePath);
        int start = Array.IndexOf(lines, section);
        // The section and the key must already be in the file, and the search for the key starts
        // just after the section header.
        int line = Array.FindIndex(lines, start + 1, l => l.StartsWith(key + " ="));
        lines[line] = $"{key} = {arg[(eq + 1)..]}";
        File.WriteAllLines(plugin.Config.ConfigFilePath, lines);
        // Reload hands the new text to the bound entry, which raises SettingChanged only when its
        // value actually changes.
        plugin.Config.Reload();
    }
    else if (inventory.GetAllItems().Find(i => i.m_dropPrefab.name == arg) is { } item)
    {
        // Goes through OnRightClickItem, so the plug-in's Harmony prefix can replace the normal
        // use.
        gui.RightClick(grid, item);
    }
    else
    {
        Console.WriteLine($"No {arg} in the inventory.");
    }

    MonoBehaviour.RunFrame(0.5f);
    // The equipped visual is a copy of the bucket's attach child under the player, and a missing
    // node or one with no children counts as empty.
    Transform? content = player.transform.Find("attach/equiped/default/PetBucket_content");
    Console.WriteLine(content == null || content.childCount == 0
        ? "The bucket shows nothing."
        : $"The bucket shows {content.childCount} x {string.Join(" + ", content.GetChild(0).GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.name))}.");
    // This reads the prefab itself, not the equipped copy.
    Transform hand = prefab.transform.Find("attach/equiped/default");
    Console.WriteLine($"Hand mesh at {hand.localPosition}, scale {hand.localScale}");
}
