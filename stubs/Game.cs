/*
 * Stand-in for the game: items and their data, creatures, the local player with an inventory,
 * equipping and the normal use of an item, the inventory's right click, the item and prefab
 * registries, and Game.Start, which makes the game's prefabs in their plainest form and raises
 * Jötunn's events in the game's order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public bool m_equipped;
        [NonSerialized]
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            Material,
            Consumable,
            Utility,
            TwoHandedWeaponLeft,
        }

        public enum AnimationState
        {
            Torch,
            LeftTorch,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public float m_movementModifier;
            public bool m_useDurability;
            public float m_armor;
            public float m_armorPerLevel;
            public Sprite[] m_icons = [];
            public Attack m_attack = new();
        }
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina;
}

public class Recipe
{
    public ItemDrop m_item;
    public string m_craftingStation;
    public List<(ItemDrop item, int amount)> m_resources = [];
}

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
}

public class BaseAI : MonoBehaviour { }

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = [];
}

public class Tameable : MonoBehaviour { }

public static class ItemStand
{
    public static GameObject GetAttachPrefab(GameObject item) => item.transform.Find("attach")?.gameObject;
}

public static class StringExtensionMethods
{
    // FNV-1a over the characters: a fixed hash, the same in every run.
    public static int GetStableHashCode(this string text)
    {
        // These numbers differ from those of the game's own GetStableHashCode, which uses a
        // different hash, so they only match other values made by this stub.
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = [];
    public List<Recipe> m_recipes = [];

    /// <summary>
    /// This is a linear search by name hash, whereas the game looks the hash up in a register that
    /// UpdateRegisters fills, so items added later are found here without that step.
    /// </summary>
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item.name.GetStableHashCode() == hash);
}

public class ZNetScene
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = [];
}

public class MessageHud
{
    public enum MessageType
    {
        Center,
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = [];

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);

    public ItemDrop.ItemData AddItem(GameObject prefab, int stack)
    {
        // Each call appends a new entry, and unlike the game there is no grid slot, no size limit
        // and no merging into an existing stack.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = [];
    private readonly Inventory m_inventory = new();
    private readonly Dictionary<ItemDrop.ItemData, GameObject> m_visuals = [];

    /// <summary>
    /// The game sets m_localPlayer when it spawns the local player, not in Awake, but here every
    /// new Player becomes it.
    /// </summary>
    private void Awake() => m_localPlayer = this;

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[Message {type}] {msg}");

    // The visual of an equipped item is a copy of its "attach" child under the player.
    public void EquipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = true;
        if (ItemStand.GetAttachPrefab(item.m_dropPrefab) is GameObject attach)
        {
            // The game builds equipped visuals through VisEquipment on the character's bones, but
            // here the copy sits directly under the player's transform.
            m_visuals[item] = Instantiate(attach);
            m_visuals[item].transform.SetParent(transform, false);
        }
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = false;
        if (m_visuals.Remove(item, out GameObject visual))
        {
            Destroy(visual);
        }
    }

    // The normal action: food is eaten, other items are equipped or taken off.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item)
    {
        // Any consumable is eaten at once, without the game's checks such as whether the player
        // can still eat it.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveOneItem(item);
            Message(MessageHud.MessageType.Center, "$msg_consumed " + item.m_shared.m_name);
        }
        else if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
        {
            if (item.m_equipped)
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
        }
    }
}

public class InventoryGrid
{
    private readonly Inventory m_inventory;

    public InventoryGrid(Inventory inventory) => m_inventory = inventory;

    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui
{
    public void RightClick(InventoryGrid grid, ItemDrop.ItemData item) => OnRightClickItem(grid, item);

    /// <summary>
    /// The game's OnRightClickItem also takes the clicked slot's position, but this one passes
    /// every click straight to the local player's UseItem.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item) => Player.m_localPlayer.UseItem(grid.GetInventory(), item);
}

public static class Game
{
    // The main menu: the game's prefabs and items exist and Jötunn says so, and custom items join
    // them; then a world loads, its scene registers every prefab, and Jötunn says so again.
    public static void Start()
    {
        List<GameObject> prefabs = MakePrefabs();
        PrefabManager.Cache.Prefabs.AddRange(prefabs);
        ObjectDB.instance = new ObjectDB();
        ObjectDB.instance.m_items.AddRange(prefabs.FindAll(p => p.GetComponent<ItemDrop>() != null));
        PrefabManager.OnVanillaPrefabsAvailable?.Invoke();
        ZNetScene.instance = new ZNetScene();
        ZNetScene.instance.m_prefabs.AddRange(ObjectDB.instance.m_items);
        ZNetScene.instance.m_prefabs.AddRange(prefabs.FindAll(p => p.GetComponent<ItemDrop>() == null));
        PrefabManager.OnPrefabsRegistered?.Invoke();
    }

    private static List<GameObject> MakePrefabs()
    {
        GameObject lantern = Item("Lantern", ItemDrop.ItemData.ItemType.Utility);
        lantern.AddComponent<ParticleSystem>();
        lantern.AddComponent<ParticleSystemRenderer>();
        Transform pickup = Visual(lantern.transform, "default", "lantern");
        pickup.gameObject.AddComponent<BoxCollider>();
        Child(pickup, "flare");
        Child(Visual(Child(lantern.transform, "attach_back"), "default", "lantern"), "flare");
        Transform equiped = Child(Child(lantern.transform, "attach"), "equiped");
        Child(Visual(equiped, "default", "lantern"), "flare");
        Child(equiped, "Point light");

        GameObject bucket = new("bucket");
        Visual(bucket.transform, "model", "bucket").GetComponent<MeshFilter>().sharedMesh.bounds = new Bounds(new Vector3(0f, 0.15f, 0f), new Vector3(0.4f, 0.4f, 0.4f));

        // Carrot has an "attach" visual, Raspberry only its ground model, Turnip two LODs.
        GameObject carrot = Item("Carrot", ItemDrop.ItemData.ItemType.Consumable, "Carrot_ground");
        Visual(Child(carrot.transform, "attach"), "model", "Carrot");
        GameObject raspberry = Item("Raspberry", ItemDrop.ItemData.ItemType.Consumable, "Raspberry");
        GameObject turnip = Item("Turnip", ItemDrop.ItemData.ItemType.Consumable);
        Transform turnipAttach = Child(turnip.transform, "attach");
        turnipAttach.gameObject.AddComponent<LODGroup>().SetLODs(
        [
            new LOD(0.5f, [Visual(turnipAttach, "lod0", "Turnip").GetComponent<Renderer>()]),
            new LOD(0.1f, [Visual(turnipAttach, "lod1", "Turnip_lod1").GetComponent<Renderer>()]),
        ]);
        GameObject meat = Item("RawMeat", ItemDrop.ItemData.ItemType.Consumable, "RawMeat");
        GameObject blueberries = Item("Blueberries", ItemDrop.ItemData.ItemType.Consumable, "Blueberries");

        GameObject boar = Creature("Boar", true, carrot, turnip, raspberry);
        GameObject piggy = Creature("Boar_piggy", false);
        piggy.AddComponent<Growup>().m_grownPrefab = boar;

        return
        [
            lantern, bucket, Item("Wood", ItemDrop.ItemData.ItemType.Material), Item("LeatherScraps", ItemDrop.ItemData.ItemType.Material),
            carrot, raspberry, turnip, meat, blueberries,
            boar, piggy, Creature("Wolf", true, meat, raspberry), Creature("Greydwarf", false, blueberries),
        ];
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, string model = null)
    {
        GameObject item = new(name);
        if (model != null)
        {
            Visual(item.transform, "model", model);
        }
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_useDurability = type == ItemDrop.ItemData.ItemType.Utility;
        return item;
    }

    private static GameObject Creature(string name, bool tameable, params GameObject[] foods)
    {
        GameObject creature = new(name);
        creature.AddComponent<MonsterAI>().m_consumeItems = [.. Array.ConvertAll(foods, f => f.GetComponent<ItemDrop>())];
        if (tameable)
        {
            creature.AddComponent<Tameable>();
        }
        return creature;
    }

    private static Transform Child(Transform parent, string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent, false);
        return child.transform;
    }

    private static Transform Visual(Transform parent, string name, string mesh)
    {
        Transform visual = Child(parent, name);
        visual.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh, bounds = new Bounds(default, new Vector3(0.1f, 0.1f, 0.1f)) };
        visual.gameObject.AddComponent<MeshRenderer>().sharedMaterials = [new Material { name = mesh }];
        return visual;
    }
}
