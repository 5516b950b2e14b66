/*
 * Keeps one config section of display settings per fed food, indexed by the food prefab's stable
 * hash, so the content display can find it from the hash it gets. Sections come from two sources:
 * RegisterSaved re-creates those already named in the config file, and Register is also called
 * with the gathered foods. A name whose hash is already present is skipped, so either order works.
 * Every change to a setting bumps Version, which the bucket compares to know when to redraw.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace PetBucket;

/// <summary>
/// One section of the config per fed food, created when the foods are gathered and never removed, so
/// foods which are not present right now keep their saved look.
/// </summary>
internal sealed class FoodLook
{
    /// <summary>
    /// All six entries are assigned by Register right after construction.
    /// </summary>
    public ConfigEntry<int> Count = null!;
    public ConfigEntry<float> Scale = null!;
    public ConfigEntry<float> Height = null!;
    public ConfigEntry<float> RotX = null!;
    public ConfigEntry<float> RotY = null!;
    public ConfigEntry<float> RotZ = null!;
}

internal static class FoodLooks
{
    /// <summary>Looks used when the food has no default of its own.</summary>
    private static readonly Defaults Unknown = new(3, 1f, -0.03f, 0f, 40f, 25f);

    /// <summary>
    /// Defaults per vanilla food. Everything else falls back on Unknown and can be tuned per food from
    /// the config file.
    /// </summary>
    private static readonly Dictionary<string, Defaults> Vanilla = new()
    {
        ["Barley"] = new(3, 0.5f, -0.1f, 0f, 40f, 25f),
        ["BeechSeeds"] = new(3, 0.6f, -0.15f, 0f, 40f, 25f),
        ["BirchSeeds"] = new(3, 0.5f, -0.1f, -180f, -90f, 25f),
        ["Blueberries"] = new(3, 0.6f, -0.2f, 0f, 40f, 25f),
        ["Carrot"] = new(3, 0.6f, -0.18f, -80f, 40f, 25f),
        ["CarrotSeeds"] = new(3, 0.6f, -0.12f, 0f, 40f, 25f),
        ["ChickenMeat"] = new(3, 0.5f, -0.15f, 45f, 40f, 25f),
        ["Cloudberry"] = new(3, 0.7f, -0.2f, 0f, 60f, 25f),
        ["Dandelion"] = new(3, 0.45f, -0.15f, 90f, -120f, 0f),
        ["DeerMeat"] = new(3, 0.5f, -0.16f, 45f, 30f, 25f),
        ["Fiddleheadfern"] = new(3, 0.5f, -0.13f, 45f, -40f, 25f),
        ["FishRaw"] = new(3, 0.42f, -0.18f, -70f, 60f, 10f),
        ["Flax"] = new(3, 0.22f, -0.06f, 0f, 10f, 15f),
        ["Lingonberry"] = new(3, 0.75f, -0.1f, 0f, 70f, 25f),
        ["LoxMeat"] = new(3, 0.32f, -0.07f, -70f, 60f, 25f),
        ["Mushroom"] = new(3, 0.5f, -0.2f, 20f, 40f, 25f),
        ["MushroomSmokePuff"] = new(3, 0.32f, -0.21f, 0f, 10f, 25f),
        ["NeckTail"] = new(3, 0.45f, -0.06f, -70f, 80f, 25f),
        ["Onion"] = new(3, 0.43f, -0.19f, 0f, 180f, 25f),
        ["OnionSeeds"] = new(3, 0.6f, -0.11f, 0f, 90f, 25f),
        ["Raspberry"] = new(3, 0.7f, -0.2f, 0f, 40f, 25f),
        ["RawMeat"] = new(3, 0.5f, -0.2f, -70f, 40f, 25f),
        ["Sausages"] = new(3, 0.32f, -0.14f, -60f, 40f, 25f),
        ["Turnip"] = new(3, 0.33f, -0.19f, 0f, 180f, 15f),
        ["TurnipSeeds"] = new(3, 0.55f, -0.12f, 0f, 120f, 25f),
        ["Vineberry"] = new(3, 0.3f, -0.14f, 0f, 20f, 25f),
    };

    private readonly struct Defaults
    {
        public readonly int Count;
        public readonly float Scale;
        public readonly float Height;
        public readonly float RotX;
        public readonly float RotY;
        public readonly float RotZ;

        public Defaults(int count, float scale, float height, float rotX, float rotY, float rotZ)
        {
            Count = count;
            Scale = scale;
            Height = height;
            RotX = rotX;
            RotY = rotY;
            RotZ = rotZ;
        }
    }

    /// <summary>
    /// Keys are GetStableHashCode of the prefab name, which matches the food hash the bucket
    /// content receives.
    /// </summary>
    private static readonly Dictionary<int, FoodLook> ByHash = [];

    /// <summary>Incremented whenever one of the looks changes, so the bucket knows it has to redraw its content.</summary>
    public static int Version { get; private set; }

    /// <summary>
    /// Returns null for a food without a section, which leaves the bucket empty.
    /// </summary>
    public static FoodLook? Get(int foodHash)
    {
        return ByHash.TryGetValue(foodHash, out FoodLook? look) ? look : null;
    }

    /// <summary>
    /// Creates the look sections of the foods which had been listed in the config file before, read
    /// from the raw file, so their saved looks survive even when the food is not present right now.
    /// </summary>
    public static void RegisterSaved()
    {
        string path = Plugin.Cfg.ConfigFilePath;

        if (!File.Exists(path))
        {
            return;
        }

        // Keeps trimmed lines shaped like [Food Name] and cuts off the prefix and the closing
        // bracket: "[Food Carrot]" gives "Carrot".
        Register(File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.StartsWith("[Food ") && line.EndsWith("]")).Select(line => line.Substring("[Food ".Length, line.Length - "[Food ".Length - 1)).ToList());
    }

    public static void Register(IEnumerable<string> foods)
    {
        ConfigFile cfg = Plugin.Cfg;

        // No flood of SaveOnConfigSet writes while this many sections are created, the file is saved once.
        bool save = cfg.SaveOnConfigSet;
        // The old setting is restored below, even when no section was created.
        cfg.SaveOnConfigSet = false;

        int created = 0;

        // Sorted by name, so new sections are created in alphabetical order.
        foreach (string name in foods.OrderBy(n => n))
        {
            int hash = name.GetStableHashCode();

            // A hash already present, from an earlier call or a duplicate name, keeps its existing
            // entries and event handlers.
            if (ByHash.ContainsKey(hash))
            {
                continue;
            }

            string section = "Food " + name;
            // Vanilla prefab names get their tuned defaults. The defaults only matter when the
            // file has no saved value.
            Defaults defaults = Vanilla.TryGetValue(name, out Defaults known) ? known : Unknown;

            FoodLook look = new FoodLook
            {
                Count = cfg.Bind(section, "Count", defaults.Count, Plugin.Synced("Number of pieces shown in the bucket.", new AcceptableValueRange<int>(0, 6))),
                Scale = cfg.Bind(section, "Scale", defaults.Scale, Plugin.Synced("Size of each piece, 1 = real size.", new AcceptableValueRange<float>(0.05f, 3f))),
                Height = cfg.Bind(section, "Height", defaults.Height, Plugin.Synced("Height of the pieces relative to the rim, in meters (negative = inside).", new AcceptableValueRange<float>(-0.3f, 0.3f))),
                RotX = cfg.Bind(section, "RotationX", defaults.RotX, Plugin.Synced("Rotation of each piece around X, in degrees.", new AcceptableValueRange<float>(-180f, 180f))),
                RotY = cfg.Bind(section, "RotationY", defaults.RotY, Plugin.Synced("Rotation of each piece around Y (vertical), in degrees.", new AcceptableValueRange<float>(-180f, 180f))),
                RotZ = cfg.Bind(section, "RotationZ", defaults.RotZ, Plugin.Synced("Rotation of each piece around Z, in degrees.", new AcceptableValueRange<float>(-180f, 180f))),
            };

            // Each entry bumps Version on change, whichever food it belongs to, and the bucket
            // redraws on its next check.
            look.Count.SettingChanged += (_, _) => Version++;
            look.Scale.SettingChanged += (_, _) => Version++;
            look.Height.SettingChanged += (_, _) => Version++;
            look.RotX.SettingChanged += (_, _) => Version++;
            look.RotY.SettingChanged += (_, _) => Version++;
            look.RotZ.SettingChanged += (_, _) => Version++;

            ByHash[hash] = look;
            created++;
        }

        cfg.SaveOnConfigSet = save;

        if (created > 0)
        {
            cfg.Save();
            // Bumps Version once, so a bucket already showing a food redraws with the loaded
            // looks.
            Version++;

            Plugin.Logger.LogInfo($"{created} food sections loaded in the config.");
        }
    }
}
