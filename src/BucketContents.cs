/*
 * Draws copies of the selected food in the opening of the bucket held in hand. Update polls a few
 * times a second, asks which food the holding player has chosen and whether any food look changed,
 * and only then rebuilds the content. Show places a root under the hand mesh and arranges the
 * configured number of copies in a ring. Each copy is rebuilt from meshes that TemplateOf and
 * Collect read once per food and cache in a static dictionary shared by all buckets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PetBucket;

/// <summary>
/// Copies of the fed food shown in the opening of the held bucket. Only the meshes of the food visual are
/// used and the copies are rebuilt from them, therefore no script of the food prefab runs on them.
/// </summary>
internal class BucketContents : MonoBehaviour
{
    /// <summary>Distance of every copy from the centre, pointing outwards.</summary>
    private const float Radius = 0.04f;

    /// <summary>One mesh of the food visual, expressed relative to the prefab root where it was read.</summary>
    private struct Piece
    {
        public Mesh Mesh;
        public Material[] Materials;
        /// <summary>
        /// The renderer's transform in the local space of the prefab root, later split back into
        /// position, rotation and scale for each copy.
        /// </summary>
        public Matrix4x4 Local;
    }

    /// <summary>Visual pieces of every food prefab, read once from its "attach" visual.</summary>
    private static readonly Dictionary<int, List<Piece>> Templates = [];

    private Player? _player;
    private Transform? _mesh;

    private GameObject? _content;
    private int _shown;
    /// <summary>
    /// Starts at -1 so the first check always redraws, even for an empty bucket when food and
    /// _shown are both 0.
    /// </summary>
    private int _version = -1;

    private float _nextCheck;

    private void Start()
    {
        _player = GetComponentInParent<Player>();
        _mesh = transform.Find("equiped/default");
    }

    private void Update()
    {
        if (Time.time < _nextCheck || _player == null || _mesh == null)
        {
            return;
        }

        // Throttles the check to once every quarter second.
        _nextCheck = Time.time + 0.25f;

        // The result is treated as a food prefab hash, with 0 meaning nothing is shown.
        int food = Lure.LureOf(_player);

        if (food != _shown || FoodLooks.Version != _version)
        {
            Show(food);
        }
    }

    private void Show(int food)
    {
        _shown = food;
        _version = FoodLooks.Version;

        if (_content != null)
        {
            Destroy(_content);
        }

        _content = null;

        FoodLook? look = food != 0 ? FoodLooks.Get(food) : null;
        List<Piece>? template = food != 0 ? TemplateOf(food) : null;

        if (look == null || template == null || template.Count == 0 || _mesh == null)
        {
            return; // empty bucket, unknown food or a food without a readable shape
        }

        int count = look.Count.Value;

        if (count <= 0)
        {
            return;
        }

        // The mesh carries the configured scale, so the content root undoes it and the height is
        // divided by it to stay a constant distance from the rim.
        Bounds bounds = Bucket.MeshBounds;
        // Clamped so the divisions below never divide by zero or blow up for a tiny bucket.
        float scale = Mathf.Max(Plugin.BucketScale.Value, 0.01f);

        _content = new GameObject("PetBucket_content");
        _content.layer = _mesh.gameObject.layer;

        Transform root = _content.transform;
        root.SetParent(_mesh, false);
        // Worked example: with bucket scale 2 and Height -0.1, the root sits 0.05 below the mesh
        // top in mesh space, and the scaled mesh turns this back into 0.1 m in the world. The
        // 1/scale root scale likewise cancels the mesh scale for the food.
        root.localPosition = new Vector3(0f, bounds.max.y + (look.Height.Value / scale), 0f);
        root.localScale = Vector3.one / scale;

        Quaternion twist = Quaternion.Euler(look.RotX.Value, look.RotY.Value, look.RotZ.Value);
        float distance = count == 1 ? 0f : Radius;

        for (int i = 0; i < count; i++)
        {
            // Copies are spread evenly. With count 3, the spins are 0, 120 and 240 degrees.
            Quaternion spin = Quaternion.Euler(0f, i * 360f / count, 0f);

            GameObject holder = new GameObject("food") { layer = _content.layer };
            Transform holderTransform = holder.transform;
            holderTransform.SetParent(root, false);
            // A single copy sits in the centre, and more copies sit on a ring of Radius. Each copy
            // is also raised by 0.01 per index (0, 0.01 and 0.02 for three), so overlapping copies
            // do not share the same surface.
            holderTransform.localPosition = spin * new Vector3(distance, i * 0.01f, 0f);
            holderTransform.localRotation = spin * twist;
            holderTransform.localScale = Vector3.one * look.Scale.Value;

            foreach (Piece piece in template)
            {
                GameObject meshObject = new GameObject(piece.Mesh.name) { layer = _content.layer };
                Transform meshTransform = meshObject.transform;
                meshTransform.SetParent(holderTransform, false);
                meshTransform.localPosition = piece.Local.GetColumn(3);
                meshTransform.localRotation = piece.Local.rotation;
                meshTransform.localScale = piece.Local.lossyScale;

                meshObject.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
                meshObject.AddComponent<MeshRenderer>().sharedMaterials = piece.Materials;
            }
        }
    }

    /// <summary>
    /// Meshes of the fed food "attach" visual.
    /// Falls back to the ground pickup when the prefab has no "attach" visual.
    /// </summary>
    private static List<Piece>? TemplateOf(int food)
    {
        if (Templates.TryGetValue(food, out List<Piece>? cached))
        {
            return cached;
        }

        if (ObjectDB.instance == null)
        {
            return null; // not cached: the next check retries
        }

        GameObject? prefab = ObjectDB.instance.GetItemPrefab(food);

        if (prefab == null)
        {
            return null;
        }

        List<Piece> pieces = [];
        GameObject? visual = ItemStand.GetAttachPrefab(prefab);

        if (visual != null)
        {
            Collect(prefab.transform, visual.transform, pieces);
        }

        if (pieces.Count == 0)
        {
            Collect(prefab.transform, prefab.transform, pieces);

            Plugin.Logger.LogInfo($"{prefab.name}: no \"attach\" visual, using the ground model ({pieces.Count} meshes).");
        }

        Templates[food] = pieces;

        return pieces;
    }

    /// <summary>Renderers of the prefab itself, leaving out detached ("attach"/"attach_back") visuals and LOD models.</summary>
    private static void Collect(Transform prefabRoot, Transform source, List<Piece> pieces)
    {
        // Renderers of the lower detail levels (LOD 1 and up) are left out.
        HashSet<Renderer> lodRenderers = [];

        // Only LOD 0 is kept. Renderers of the higher levels are gathered first so the loop below
        // can skip them.
        foreach (LODGroup lodGroup in source.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods = lodGroup.GetLODs();

            for (int level = 1; level < lods.Length; level++)
            {
                foreach (Renderer renderer in lods[level].renderers)
                {
                    if (renderer != null)
                    {
                        lodRenderers.Add(renderer);
                    }
                }
            }
        }

        Matrix4x4 rootInverse = prefabRoot.worldToLocalMatrix;

        foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
        {
            if (lodRenderers.Contains(renderer))
            {
                continue;
            }

            // Only in the ground-model fallback, where source is the root, are visuals under
            // attach children excluded.
            if (source == prefabRoot && UnderAttachChild(renderer.transform, prefabRoot))
            {
                continue;
            }

            // Only mesh and skinned mesh renderers have a mesh to copy. Skinned meshes are rebuilt
            // with a plain MeshRenderer, without bones.
            Mesh? mesh = renderer switch
            {
                MeshRenderer => renderer.GetComponent<MeshFilter>()?.sharedMesh,
                SkinnedMeshRenderer skinned => skinned.sharedMesh,
                _ => null
            };

            if (mesh == null)
            {
                continue;
            }

            pieces.Add(new Piece
            {
                Mesh = mesh,
                Materials = renderer.sharedMaterials,
                Local = rootInverse * renderer.transform.localToWorldMatrix
            });
        }
    }

    private static bool UnderAttachChild(Transform t, Transform root)
    {
        // Checks t and its ancestors up to, but not including, root. Any name starting with attach
        // counts, such as attach_back.
        for (; t != null && t != root; t = t.parent)
        {
            if (t.name.StartsWith("attach"))
            {
                return true;
            }
        }

        return false;
    }
}
