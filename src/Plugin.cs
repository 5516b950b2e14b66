/*
 * The start that BepInEx creates. Awake binds the settings, re-applies the bucket's layout, pose
 * and stamina whenever one of them changes, re-creates the food sections saved in the config file,
 * hooks Bucket and Feed to Jötunn's prefab events, and applies the Harmony patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace PetBucket;

[BepInPlugin(Guid, "PetBucket", "1.0.0")]
internal class Plugin : BaseUnityPlugin
{
    private const string Guid = "com.petbucket";

    public static new ManualLogSource Logger = null!;
    public static ConfigFile Cfg = null!;

    public static ConfigEntry<float> BucketScale = null!;
    public static ConfigEntry<float> HandleLength = null!;
    public static ConfigEntry<float> HandleRotation = null!;
    public static ConfigEntry<ItemDrop.ItemData.AnimationState> Pose = null!;
    public static ConfigEntry<float> ThrowStamina = null!;

    /// <summary>Admin only, so in multiplayer the server's values win.</summary>
    public static ConfigDescription Synced(string description, AcceptableValueBase? acceptableValues)
    {
        return new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }

    private void Awake()
    {
        Logger = base.Logger;
        Cfg = Config;

        BucketScale = Cfg.Bind("Bucket", "Scale", 1f, Synced("Size of the bucket, 1 = the game's bucket.", new AcceptableValueRange<float>(0.2f, 3f)));
        HandleLength = Cfg.Bind("Bucket", "HandleLength", 0.3f, Synced("Distance from the hand to the bucket's top, in meters.", new AcceptableValueRange<float>(0f, 1f)));
        HandleRotation = Cfg.Bind("Bucket", "HandleRotation", 0f, Synced("Turn of the held bucket around its vertical axis, in degrees.", new AcceptableValueRange<float>(-180f, 180f)));
        Pose = Cfg.Bind("Bucket", "Pose", ItemDrop.ItemData.AnimationState.LeftTorch, Synced("Posture in which the bucket is held and thrown.", null));
        ThrowStamina = Cfg.Bind("Throw", "Stamina", 10f, Synced("Stamina that a throw of the bucket costs.", new AcceptableValueRange<float>(0f, 100f)));

        BucketScale.SettingChanged += (_, _) => Bucket.ApplyLayout();
        HandleLength.SettingChanged += (_, _) => Bucket.ApplyLayout();
        HandleRotation.SettingChanged += (_, _) => Bucket.ApplyLayout();
        Pose.SettingChanged += (_, _) => Bucket.ApplyPose();
        ThrowStamina.SettingChanged += (_, _) => Bucket.ApplyStamina();

        FoodLooks.RegisterSaved();

        PrefabManager.OnVanillaPrefabsAvailable += Bucket.Create;
        PrefabManager.OnPrefabsRegistered += Feed.Init;

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }
}
