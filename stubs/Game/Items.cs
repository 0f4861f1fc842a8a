// Stand-in for the game's items, recipes, build pieces and the things a hit lands on: the object
// database, item data as serializable classes, pieces with their cost, destructibles with tool
// tiers, effects, and the terrain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    [NonSerialized] readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Takes the items and recipes of another database in place of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items.Where(i => i != null)) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Ammo, Tool }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        // A new stack shares the item's data, as stacks of one item do.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public GameObject m_spawnOnHitTerrain;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }

    [Flags]
    public enum UsageTagFlags { None = 0, Building = 1, Crafting = 2, AnyUsage = 3 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>Takes hits while it has health; a hit below its tool tier does nothing.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;

    public void Damage(HitData hit)
    {
        // The game also shows a too-hard mark for a low tool tier and applies damage modifiers.
        // Here a low tier is ignored without a sign, and the total is subtracted in full.
        if (hit.m_toolTier < m_minToolTier || m_health <= 0f) return;
        m_health -= hit.m_damage.GetTotalDamage();
        // No destroyed effect plays and nothing drops, even for a WearNTear with one set; the
        // object is only destroyed.
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public class WearNTear : Destructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public MaterialType m_materialType;
    public bool m_supports = true, m_noRoofWear, m_noSupportWear, m_staticPosition = true;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
        => m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
}

public class ZSFX : MonoBehaviour { }

/// <summary>The ground; it keeps the terrain changes made on it.</summary>
public class Heightmap : MonoBehaviour
{
    internal static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    [NonSerialized] public readonly List<Vector3> m_modified = new List<Vector3>();

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);
}

/// <summary>A change of the ground, made on every heightmap when it wakes.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_raiseDelta, m_raisePower, m_raiseRadius, m_smoothRadius, m_levelRadius, m_paintRadius;
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        // Every heightmap gets the point whatever its distance, and the op object stays. The game
        // changes only the heightmaps within the op's radii.
        foreach (Heightmap heightmap in Heightmap.s_heightmaps) heightmap.m_modified.Add(transform.position);
    }
}
