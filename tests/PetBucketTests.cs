/*
 * Loads the plug-in as BepInEx does and starts the stand-in game once, from a config file that an
 * earlier run saved, then checks each job and the rules it rests on. The plug-in's state is
 * static, so the tests share that start and run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PetBucket.Tests;

/// <summary>
/// Shared test host: its static constructor loads the plug-in and starts the game exactly once per
/// test run, and every helper below works on that single world.
/// </summary>
internal static class Host
{
    public static readonly StringWriter Output = new();
    public static readonly string ConfigFile;
    public static readonly string StartLog;

    static Host()
    {
        // A fresh directory named by a new GUID keeps each run's config apart from any earlier
        // one, so only the lines written below are there when the plug-in loads.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "petbucket-" + Guid.NewGuid());
        ConfigFile = Path.Combine(Paths.ConfigPath, "com.petbucket.cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        // A tuned carrot, and a food that no creature of this world eats.
        File.WriteAllLines(ConfigFile, ["[Food Carrot]", "Count = 4", "", "[Food Honey]", "Count = 5"]);
        // Console output is captured in one growing buffer, so Run can cut out just the text an
        // action writes, and the start log can be read by later tests.
        Console.SetOut(Output);
        StartLog = Run(() =>
        {
            new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));
            Game.Start();
        });
    }

    /// <summary>
    /// Empty on purpose: calling it from a test class constructor touches Host, which runs the
    /// static constructor before the first test needs the loaded plug-in.
    /// </summary>
    public static void Start()
    {
    }

    public static string Run(Action action)
    {
        // Output is remembered as an offset into the buffer, so for example a buffer of 120
        // characters that grows to 150 gives back the last 30.
        int start = Output.GetStringBuilder().Length;
        action();
        return Output.ToString()[start..];
    }

    /// <summary>
    /// Items are looked up by the stable hash of their name, so the name must match the prefab
    /// exactly.
    /// </summary>
    public static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name.GetStableHashCode());

    public static FoodLook Look(string food) => FoodLooks.Get(food.GetStableHashCode())!;

    /// <summary>
    /// Each call builds a new player holding five of each food and one bucket; tests that must not
    /// see another's choice each spawn their own.
    /// </summary>
    public static Player Spawn(bool equipped)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        foreach (string name in new[] { "Carrot", "Raspberry", "Turnip", "RawMeat", "Blueberries" })
        {
            player.GetInventory().AddItem(Prefab(name), 5);
        }
        ItemDrop.ItemData bucket = player.GetInventory().AddItem(Prefab(Bucket.PrefabName), 1);
        if (equipped)
        {
            player.EquipItem(bucket);
        }
        return player;
    }

    /// <summary>
    /// Gives the first stack whose drop prefab has that name; the `!` assumes the item is present,
    /// as Spawn puts every food named in tests there.
    /// </summary>
    public static ItemDrop.ItemData Item(Player player, string name) => player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == name)!;

    /// <summary>
    /// A new InventoryGui is made per click, and the returned text is whatever the click logged,
    /// which is how messages shown to the player are checked.
    /// </summary>
    public static string Click(Player player, string name) => Run(() => new InventoryGui().RightClick(new InventoryGrid(player.GetInventory()), Item(player, name)));

    // Steps the frames and gives the meshes of each copy that the held bucket shows.
    public static List<string> Shown(Player player)
    {
        // Half a second of frame time lets Start and Update run, so the contents are redrawn for
        // the current choice before they are read.
        MonoBehaviour.RunFrame(0.5f);
        Transform? content = player.transform.Find("attach/equiped/default/PetBucket_content");
        // A missing content object counts as zero copies, giving an empty list instead of a null
        // reference.
        return Enumerable.Range(0, content?.childCount ?? 0)
            .Select(i => string.Join("+", content!.GetChild(i).GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.name)))
            .ToList();
    }
}

public class Jobs
{
    public Jobs() => Host.Start();

    [Fact]
    public void LoadWritesTheSettingsAndPatchesTheRightClick()
    {
        // The settings are written to the config file at load, next to the two food sections
        // written before the start.
        string saved = File.ReadAllText(Host.ConfigFile);
        Assert.Contains("[Bucket]", saved);
        Assert.Contains("HandleLength = 0.3", saved);
        Assert.Contains("[Throw]", saved);
        // Exactly one prefix is expected on the inventory right-click handler, so loading twice or
        // patching elsewhere would fail here.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "OnRightClickItem")).Prefixes);
    }

    [Fact]
    public void StartRegistersTheBucketMadeFromTheLantern()
    {
        GameObject prefab = Host.Prefab(Bucket.PrefabName);
        // Single fails if the bucket has no recipe or more than one.
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.gameObject == prefab);
        Assert.Equal(CraftingStations.Workbench, recipe.m_craftingStation);
        Assert.Equal(["Wood 4", "LeatherScraps 2"], recipe.m_resources.Select(r => $"{r.item.name} {r.amount}"));

        GameObject bucket = PrefabManager.Cache.GetPrefab<GameObject>("bucket")!;
        foreach (string path in new[] { "default", "attach_back/default", "attach/equiped/default" })
        {
            Transform visual = prefab.transform.Find(path);
            // Assert.Same checks reference identity: each of the three visuals must reuse the
            // bucket's own mesh and material array rather than copies of them.
            Assert.Same(bucket.GetComponentInChildren<MeshFilter>(true).sharedMesh, visual.GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(bucket.GetComponentInChildren<MeshRenderer>(true).sharedMaterials, visual.GetComponent<MeshRenderer>().sharedMaterials);
            Assert.Equal(0, visual.childCount);
        }
        // Only the one visual is left under the hand attach point.
        Assert.Equal(1, prefab.transform.Find("attach/equiped").childCount);
        // The item's particle effect is expected to be switched off and its renderer hidden.
        Assert.False(prefab.GetComponent<ParticleSystem>().emission.enabled);
        Assert.False(prefab.GetComponent<ParticleSystemRenderer>().enabled);
        Assert.NotNull(prefab.transform.Find("attach").GetComponent<BucketContents>());

        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(("$item_petbucket", ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft), (shared.m_name, shared.m_itemType));
        Assert.Equal((false, 0f, 0f, 0f), (shared.m_useDurability, shared.m_armor, shared.m_armorPerLevel, shared.m_movementModifier));
        Assert.Single(shared.m_icons);
        Assert.Equal("throw_bomb", shared.m_attack.m_attackAnimation);
        Assert.Contains("\"item_petbucket\"", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Translations/English/english.json")));
    }

    [Fact]
    public void LayoutFollowsScaleHandleLengthAndRotation()
    {
        Transform root = Host.Prefab(Bucket.PrefabName).transform;
        Plugin.BucketScale.Value = 2f;
        Plugin.HandleRotation.Value = 30f;

        // The mesh reaches from -0.05 to 0.35: seated on the ground, hung 0.4 - 0.3 - 0.7 from the hinge.
        Transform pickup = root.Find("default");
        // Checked to four decimal places, as the value comes from float arithmetic.
        Assert.Equal(0.1f, pickup.localPosition.y, 4);
        Assert.Equal(Bucket.MeshBounds.size, pickup.GetComponent<BoxCollider>().size);
        Assert.Equal(2f, pickup.localScale.x);
        Assert.Equal(2f, root.Find("attach_back/default").localScale.x);
        Transform hand = root.Find("attach/equiped/default");
        Assert.Equal(-0.6f, hand.localPosition.z, 4);
        Assert.Equal(2f, hand.localScale.x);
        // Expects the exact product of a 90 degree X tilt and the configured 30 degree Y turn, in
        // that order of multiplication.
        Assert.Equal(Quaternion.Euler(90f, 0f, 0f) * Quaternion.Euler(0f, 30f, 0f), hand.localRotation);

        Plugin.HandleLength.Value = 0.5f;
        // Raising the handle from 0.3 to 0.5 moves the hand visual from -0.6 to -0.8, the same 0.2
        // further down.
        Assert.Equal(-0.8f, hand.localPosition.z, 4);

        // The plug-in's settings are static and shared with later tests, so the defaults are put
        // back at the end.
        Plugin.BucketScale.Value = 1f;
        Plugin.HandleRotation.Value = 0f;
        Plugin.HandleLength.Value = 0.3f;
    }

    [Fact]
    public void PoseAndThrowStaminaFollowTheirSettings()
    {
        ItemDrop.ItemData.SharedData shared = Host.Prefab(Bucket.PrefabName).GetComponent<ItemDrop>().m_itemData.m_shared;
        // Defaults: left-hand torch pose and 10 stamina per throw.
        Assert.Equal((ItemDrop.ItemData.AnimationState.LeftTorch, 10f), (shared.m_animationState, shared.m_attack.m_attackStamina));

        Plugin.Pose.Value = ItemDrop.ItemData.AnimationState.Torch;
        Plugin.ThrowStamina.Value = 25f;
        // The same shared data object changes when a setting changes, with no new lookup of the
        // prefab.
        Assert.Equal((ItemDrop.ItemData.AnimationState.Torch, 25f), (shared.m_animationState, shared.m_attack.m_attackStamina));

        // Restored, as other tests read the same static settings.
        Plugin.Pose.Value = ItemDrop.ItemData.AnimationState.LeftTorch;
        Plugin.ThrowStamina.Value = 10f;
    }

    [Fact]
    public void WorldLoadGathersTheFoodsOfTameableCreatures()
    {
        // These lines come from the log captured while the world started.
        Assert.Contains("Boar: Carrot, Turnip, Raspberry", Host.StartLog);
        Assert.Contains("Boar_piggy (young MonsterAI) -> Boar", Host.StartLog);
        // Raspberry is eaten by two creatures; Greydwarf's Blueberries don't count, it can't be tamed.
        Assert.Contains("4 animal foods: Carrot, Turnip, Raspberry, RawMeat", Host.StartLog);
        FoodLook turnip = Host.Look("Turnip");
        // Turnip has no section in the saved file, so its look has the defaults count 3, scale
        // 0.33 and a 180 degree turn.
        Assert.Equal((3, 0.33f, 180f), (turnip.Count.Value, turnip.Scale.Value, turnip.RotY.Value));
        // Gathered foods get their own section written to the config.
        Assert.Contains("[Food RawMeat]", File.ReadAllText(Host.ConfigFile));
    }

    [Fact]
    public void RightClickOnAnAnimalFoodChoosesItForTheEquippedBucket()
    {
        Player player = Host.Spawn(equipped: true);
        string shown = Host.Click(player, "Carrot");

        Assert.Equal("Carrot", Feed.GetSelected(player));
        Assert.Contains("$msg_petbucket_feed $item_carrot", shown);
        // The stack stays at 5: choosing a food for the bucket does not consume it, unlike the
        // normal right-click action checked in Rules.
        Assert.Equal(5, Host.Item(player, "Carrot").m_stack);
    }

    [Fact]
    public void HeldBucketShowsCopiesOfTheChosenFoodInARing()
    {
        Player player = Host.Spawn(equipped: true);
        Host.Click(player, "Carrot");
        Assert.Equal(["Carrot", "Carrot", "Carrot", "Carrot"], Host.Shown(player));

        // The second of four copies: a quarter turn round the centre, 0.01 higher.
        Vector3 second = player.transform.Find("attach/equiped/default/PetBucket_content").GetChild(1).localPosition;
        Assert.Equal((0f, 0.01f, -0.04f), (MathF.Round(second.x, 4), MathF.Round(second.y, 4), MathF.Round(second.z, 4)));

        // A new choice replaces the copies; RawMeat shows three, the count restored elsewhere
        // after changing it.
        Host.Click(player, "RawMeat");
        Assert.Equal(["RawMeat", "RawMeat", "RawMeat"], Host.Shown(player));
    }

    [Fact]
    public void FoodLooksSavedInTheConfigComeBackAtLoad()
    {
        // Honey: saved count, fallback scale. Carrot: the saved count wins over the tuned 3.
        Assert.Equal((5, 1f), (Host.Look("Honey").Count.Value, Host.Look("Honey").Scale.Value));
        Assert.Equal(4, Host.Look("Carrot").Count.Value);
        // Carrot was registered from the file and gathered again: one section.
        string[] saved = File.ReadAllLines(Host.ConfigFile);
        Assert.Single(saved, line => line == "[Food Carrot]");
        Assert.Contains("[Food Honey]", saved);
    }
}

/// <summary>
/// Cases where the bucket must stay out of the way or show nothing; these share the one started
/// world with Jobs and run one after another.
/// </summary>
public class Rules
{
    public Rules() => Host.Start();

    [Fact]
    public void OtherRightClicksKeepTheNormalAction()
    {
        // Without an equipped bucket the normal right-click runs, using up one carrot (5 to 4) and
        // choosing nothing.
        Player bare = Host.Spawn(equipped: false);
        Host.Click(bare, "Carrot");
        Assert.Equal((4, null), (Host.Item(bare, "Carrot").m_stack, Feed.GetSelected(bare)));

        Player player = Host.Spawn(equipped: true);
        // Blueberries are not an animal food, so the normal action runs even with the bucket
        // equipped.
        Host.Click(player, "Blueberries");
        Assert.Equal((4, null), (Host.Item(player, "Blueberries").m_stack, Feed.GetSelected(player)));

        // A click in an inventory that is not the player's must not choose food, even while that
        // player holds the bucket.
        Inventory chest = new();
        ItemDrop.ItemData carrot = chest.AddItem(Host.Prefab("Carrot"), 5);
        new InventoryGui().RightClick(new InventoryGrid(chest), carrot);
        Assert.Equal((4, null), (carrot.m_stack, Feed.GetSelected(player)));
    }

    [Fact]
    public void BucketStaysEmptyWithNothingToShow()
    {
        Player player = Host.Spawn(equipped: true);
        // Nothing chosen yet gives no copies.
        Assert.Empty(Host.Shown(player));

        // A choice without a look section, as a name from another world would be.
        player.m_customData["PetBucket_feed"] = "Wood";
        Assert.Empty(Host.Shown(player));

        Host.Click(player, "RawMeat");
        // A count of zero gives an empty bucket, while the choice itself stays; the count is then
        // put back to 3 for later tests.
        Host.Look("RawMeat").Count.Value = 0;
        Assert.Empty(Host.Shown(player));
        Host.Look("RawMeat").Count.Value = 3;
    }

    [Fact]
    public void CopiesUseTheGroundModelWithoutAttachVisualAndLeaveOutLowerLods()
    {
        Player player = Host.Spawn(equipped: true);
        Host.Click(player, "Raspberry");
        // Each copy reports one mesh name and no "+", so only a single mesh is added per copy.
        Assert.Equal(["Raspberry", "Raspberry", "Raspberry"], Host.Shown(player));

        Host.Click(player, "Turnip");
        Assert.Equal(["Turnip", "Turnip", "Turnip"], Host.Shown(player));
    }

    [Fact]
    public void SettingsAreClampedAndALookChangeRedrawsTheBucket()
    {
        Plugin.BucketScale.Value = 10f;
        // A scale of 10 is held to the highest allowed value, 3.
        Assert.Equal(3f, Host.Prefab(Bucket.PrefabName).transform.Find("attach/equiped/default").localScale.x);
        Plugin.BucketScale.Value = 1f;

        Player player = Host.Spawn(equipped: true);
        Host.Click(player, "Carrot");
        Assert.Equal(4, Host.Shown(player).Count);
        Host.Look("Carrot").Count.Value = 9;
        // A count of 9 shows only six copies, and changing the look alone redraws the held bucket
        // on the next frame.
        Assert.Equal(6, Host.Shown(player).Count);
        Host.Look("Carrot").Count.Value = 4;
    }

    [Fact]
    public void WithoutTheBucketPrefabAnErrorIsLoggedAndNothingRegistered()
    {
        GameObject bucket = PrefabManager.Cache.GetPrefab<GameObject>("bucket")!;
        int items = ObjectDB.instance.m_items.Count;
        // Renaming the cached prefab makes the lookup by "bucket" fail; the name is put back
        // before the asserts so a failed assert cannot leave later tests without it.
        bucket.name = "gone";
        string log = Host.Run(Bucket.Create);
        bucket.name = "bucket";

        Assert.Contains("[Error  : PetBucket] Prefab 'bucket'", log);
        // The item count is unchanged, so nothing half-built was added to the object database.
        Assert.Equal(items, ObjectDB.instance.m_items.Count);
    }
}
