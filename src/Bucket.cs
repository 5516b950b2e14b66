/*
 * Builds the feed bucket item once the base prefabs are loaded. It clones a lantern item, replaces
 * the lantern visuals with the mesh and materials of the bucket prefab, puts the content display
 * on the hand model, and registers the item with a workbench recipe. The mesh bounds read in
 * Create are kept for ApplyLayout and for the content display, which both place things against the
 * bucket's top and bottom. ApplyLayout and ApplyPose can run again when config values change, and
 * they do nothing until Create has succeeded.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PetBucket;

internal static class Bucket
{
    public const string PrefabName = "PetBucket";

    private const string BasePrefab = "Lantern";
    private const string MeshPrefab = "bucket";

    // Offset of the hinge of the held bucket along z.
    private const float HingeZ = 0.4f;
    /// <summary>
    /// Turns the hand mesh 90 degrees about x. The configured handle rotation is applied after it,
    /// about the mesh's own vertical axis.
    /// </summary>
    private static readonly Quaternion HandUpright = Quaternion.Euler(90f, 0f, 0f);

    private static GameObject? _prefab;
    private static ItemDrop.ItemData.SharedData? _shared;
    /// <summary>
    /// Set only by Create. ApplyLayout and BucketContents read it, so both rely on Create having
    /// run first.
    /// </summary>
    private static Bounds _bounds;

    /// <summary>Local bounds of the bucket mesh, used to seat the fed food inside the empty opening.</summary>
    internal static Bounds MeshBounds => _bounds;

    public static void Create()
    {
        // Unsubscribes first, so a later raise of the event does not register the item a second
        // time.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;

        GameObject? meshSource = PrefabManager.Cache.GetPrefab<GameObject>(MeshPrefab);
        MeshFilter? meshFilter = meshSource != null ? meshSource.GetComponentInChildren<MeshFilter>(true) : null;
        MeshRenderer? meshRenderer = meshSource != null ? meshSource.GetComponentInChildren<MeshRenderer>(true) : null;

        // Without the mesh nothing is registered and _prefab stays null, so ApplyLayout and
        // ApplyPose later return without effect.
        if (meshSource == null || meshFilter == null || meshFilter.sharedMesh == null || meshRenderer == null)
        {
            Plugin.Logger.LogError("Prefab 'bucket' or its mesh not found, the bucket is not created.");

            return;
        }

        Mesh mesh = meshFilter.sharedMesh;
        Material[] materials = meshRenderer.sharedMaterials;
        _bounds = mesh.bounds;

        ItemConfig config = new ItemConfig
        {
            Name = "$item_petbucket",
            Description = "$item_petbucket_description",
            CraftingStation = CraftingStations.Workbench,
            Weight = 1f,
            Requirements = new[]
            {
                new RequirementConfig("Wood", 4, 0, true),
                new RequirementConfig("LeatherScraps", 2, 0, true)
            }
        };

        Sprite? icon = RenderManager.Instance.Render(meshSource, RenderManager.IsometricRotation);

        if (icon != null)
        {
            config.Icons = new[] { icon };
        }

        CustomItem item = new CustomItem(PrefabName, BasePrefab, config);
        _prefab = item.ItemPrefab;

        // Order matters. The visuals must be stripped and given the bucket mesh before ApplyLayout
        // positions them, and ApplyLayout needs _prefab and _bounds, which are set above.
        StripLantern(_prefab, mesh, materials);

        ApplyLayout();

        Transform? attach = _prefab.transform.Find("attach");

        if (attach != null)
        {
            // The content display goes on the hand attach point, where it looks up the hand mesh
            // at equiped/default.
            attach.gameObject.AddComponent<BucketContents>();
        }

        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

        // Stored before ApplyPose, which reads _shared and would otherwise leave the animation
        // state unchanged.
        _shared = shared;

        ApplyPose();

        shared.m_movementModifier = 0f;
        shared.m_useDurability = false;
        shared.m_armor = 0f;
        shared.m_armorPerLevel = 0f;

        Throw.Setup(shared);

        ItemManager.Instance.AddItem(item);

        Plugin.Logger.LogInfo("Feed bucket registered.");
    }

    /// <summary>
    /// Reshapes the prefab which comes from "Lantern": its visual children and their particle effects.
    /// </summary>
    private static void StripLantern(GameObject prefab, Mesh mesh, Material[] materials)
    {
        // The lantern's particle effects are switched off.
        foreach (ParticleSystem particles in prefab.GetComponents<ParticleSystem>())
        {
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = false;
        }

        foreach (ParticleSystemRenderer renderer in prefab.GetComponents<ParticleSystemRenderer>())
        {
            renderer.enabled = false;
        }

        // "default" is the world pickup, "attach_back/default" is the mesh seen from behind,
        // "attach/equiped/default" the one in the hand.
        string[] paths = { "default", "attach_back/default", "attach/equiped/default" };

        foreach (string path in paths)
        {
            Transform? child = prefab.transform.Find(path);

            if (child == null)
            {
                Plugin.Logger.LogWarning($"Lantern child '{path}' not found.");

                continue;
            }

            // Everything under each visual is removed before the bucket mesh and materials replace
            // the lantern's own.
            DestroyChildren(child, null);
            child.GetComponent<MeshFilter>().sharedMesh = mesh;
            child.GetComponent<MeshRenderer>().sharedMaterials = materials;
        }

        // Only the bucket mesh stays under "attach/equiped".
        Transform? equipped = prefab.transform.Find("attach/equiped");

        if (equipped != null)
        {
            // Keeps the child named default, which now holds the bucket mesh, and removes every
            // other child of the hand model.
            DestroyChildren(equipped, "default");
        }
    }

    private static void DestroyChildren(Transform parent, string? keep)
    {
        // Walks backwards because DestroyImmediate takes the child out of the list at once, and a
        // forward index would skip the sibling that moves into the freed slot. A null keep matches
        // no child name, so every child is destroyed.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);

            if (child.name != keep)
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }
    }

    /// <summary>Re-applies the configured stamina settings to the running prefab.</summary>
    public static void ApplyStamina()
    {
        Throw.ApplyStamina(_shared);
    }

    /// <summary>Re-applies the posture in which it is held and thrown.</summary>
    public static void ApplyPose()
    {
        if (_shared != null)
        {
            // Plugin.Pose is written to the animation state of the shared item data that Create
            // stored.
            _shared.m_animationState = Plugin.Pose.Value;
        }
    }

    /// <summary>(Re)positions the three meshes according to the current config entries.</summary>
    public static void ApplyLayout()
    {
        if (_prefab == null)
        {
            return;
        }

        float scale = Plugin.BucketScale.Value;
        Vector3 scaleVector = Vector3.one * scale;

        // World pickup: seated on the ground by its lowest corner (scaled too, or it floats/sinks after every scale change).
        Transform? pickup = _prefab.transform.Find("default");

        if (pickup != null)
        {
            pickup.localScale = scaleVector;
            // Lifts the mesh so its lowest point sits at the pickup's origin. For example, with
            // bounds.min.y = -0.05 and scale 2, the mesh moves up by 0.1.
            pickup.localPosition = new Vector3(0f, -_bounds.min.y * scale, 0f);

            if (pickup.TryGetComponent(out BoxCollider collider))
            {
                // The collider lives on the scaled transform, so the unscaled mesh bounds already
                // scale with it.
                collider.center = _bounds.center;
                collider.size = _bounds.size;
            }
        }

        // Mesh over the back: same size as the pickup.
        Transform? back = _prefab.transform.Find("attach_back/default");

        if (back != null)
        {
            back.localScale = scaleVector;
        }

        // In hand: the opening points up, the mesh is moved from the hinge by the handle length and
        // its scaled height, then turned by the configured handle rotation.
        Transform? equipped = _prefab.transform.Find("attach/equiped/default");

        if (equipped != null)
        {
            equipped.localScale = scaleVector;

            // Worked example: with handle length 0.3, mesh top at 0.5 and scale 1.2, z = 0.4 - 0.3
            // - 0.6 = -0.5. A longer handle or a bigger bucket hangs further from the hinge.
            float z = HingeZ - Plugin.HandleLength.Value - (_bounds.max.y * scale);

            equipped.localPosition = new Vector3(0f, 0f, z);
            equipped.localRotation = HandUpright * Quaternion.Euler(0f, Plugin.HandleRotation.Value, 0f);
        }
    }
}
