// Stand-in for the game's characters and players: health and hits, factions, the inventory,
// messages, attaching to a seat, and the doodad control through which a player works a
// stationary device. Nothing animates; a player's input comes in through SetControls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDestructible
{
    void Damage(HitData hit);
}

/// <summary>A device a player works from a seat: the player hands it the look direction.</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_pierce, m_fire;
        public float GetTotalDamage() => m_damage + m_pierce + m_fire;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public byte m_itemWorldLevel;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public bool m_ranged, m_dodgeable, m_blockable;
    public Collider m_hitCollider;
    Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Dverger }

    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f;

    /// <summary>The hits taken and the messages shown, as the stand-in's record of them.</summary>
    [NonSerialized] public readonly List<HitData> m_hits = new List<HitData>();
    [NonSerialized] public readonly List<string> m_messages = new List<string>();

    public bool IsDead() => m_health <= 0f;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    /// <summary>
    /// The game takes the centre of the character's collider bounds. Here it is always one unit
    /// above the position.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_hits.Add(hit);
        // The total is subtracted in full, with none of the game's resistances or blocking.
        m_health -= hit.m_damage.GetTotalDamage();
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // The game shows the message on its HUD. This stub records the raw text and prints it
        // localized.
        m_messages.Add(msg);
        Console.WriteLine("[" + type + "] " + m_name + ": " + Localization.instance.Localize(msg));
    }
}

public class Humanoid : Character
{
    [NonSerialized] readonly Inventory m_inventory = new Inventory(32);

    /// <summary>How often the held weapon swung.</summary>
    [NonSerialized] public int m_swings;

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public bool m_pvp;
    public GameObject m_placementGhost;
    public PieceTable m_buildPieces;
    public int m_selectedPiece;
    [NonSerialized] public readonly List<string> m_knownRecipes = new List<string>();
    [NonSerialized] public readonly List<GameObject> m_availablePieces = new List<GameObject>();

    [NonSerialized] IDoodadController m_doodadController;
    [NonSerialized] Vector3 m_lookDir = Vector3.forward;
    [NonSerialized] Transform m_attachPoint;
    [NonSerialized] Vector3 m_detachOffset;

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    private void Update()
    {
        // Only the position follows the seat here; the game turns the player with it too.
        if (m_attachPoint != null) transform.position = m_attachPoint.position;
    }

    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p != null && p.m_playerID == playerID);

    public long GetPlayerID() => m_playerID;
    public bool IsPVPEnabled() => m_pvp;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;

    /// <summary>
    /// The input of one frame. Seated at a device, the look direction goes to it; an attack input
    /// swings the held weapon.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool run, bool autoRun)
    {
        // Movement, running and blocking move nothing here. They reach only a doodad controller,
        // and any attack input just counts a swing.
        if (m_doodadController != null && m_doodadController.IsValid())
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, block);
        if (attack || attackHold || secondaryAttack || secondaryAttackHold) m_swings++;
    }

    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        controller?.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        // Of these arguments only the point and the detach offset are used here. Nothing hides
        // weapons or plays the attach animation as the game does.
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        transform.position = attachPoint.position;
    }

    public void AttachStop()
    {
        if (m_attachPoint is null) return;
        transform.position += m_detachOffset;
        m_attachPoint = null;
    }

    public bool IsAttached() => !(m_attachPoint is null);

    // The ghost is a named stand-in for the piece selected on the build table.
    public void SetupPlacementGhost()
    {
        Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_buildPieces != null && m_buildPieces.m_pieces.Count > 0)
            m_placementGhost = new GameObject(m_buildPieces.m_pieces[Mathf.Min(m_selectedPiece, m_buildPieces.m_pieces.Count - 1)].name);
    }

    public void UpdateKnownRecipesList()
    {
        m_knownRecipes.Clear();
        // Every recipe counts as known here, where the game lists only those the player has
        // learned.
        if (ObjectDB.instance != null) m_knownRecipes.AddRange(ObjectDB.instance.m_recipes.Select(r => r.name));
    }

    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces != null) m_availablePieces.AddRange(m_buildPieces.m_pieces);
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;

    public bool IsAggravatable() => m_aggravatable;

    // Other factions are enemies, but the Dverger keep peace with the players.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a.m_faction == b.m_faction) return false;
        var pair = new[] { a.m_faction, b.m_faction };
        return !(pair.Contains(Character.Faction.Players) && pair.Contains(Character.Faction.Dverger));
    }
}

public class Inventory
{
    /// <summary>
    /// The game's inventory is a grid of width by height. Here it is only a count of slots.
    /// </summary>
    readonly int m_slots;
    readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public Inventory(int slots) { m_slots = slots; }

    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    public int CountItems(string name) => m_items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Fills the stacks of the item, then free slots; with too little room nothing is added.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData like = prefab.GetComponent<ItemDrop>().m_itemData;
        int most = like.m_shared.m_maxStackSize;
        List<ItemDrop.ItemData> stacks = m_items.Where(i => i.m_shared.m_name == like.m_shared.m_name).ToList();
        if (stacks.Sum(i => most - i.m_stack) + (m_slots - m_items.Count) * most < amount) return false;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int add = Math.Min(amount, most - stack.m_stack);
            stack.m_stack += add;
            amount -= add;
        }
        for (; amount > 0; amount -= most)
        {
            ItemDrop.ItemData item = like.Clone();
            item.m_stack = Math.Min(amount, most);
            item.m_dropPrefab = prefab;
            m_items.Add(item);
        }
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_items.Remove(item);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;

    private void Awake() => instance = this;
}

/// <summary>Turns $words into text, from a table of the words the stand-in knows.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "KEY_Attack", "Mouse 1" }, { "msg_inuse", "It is in use" },
    };

    public string Localize(string text)
        => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class Attack
{
    // The dig of a tool where it hits the ground: its prefab made at the point.
    public static void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackHitNoise, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
        => UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
}

/// <summary>A cart: using it attaches it to the user, and using it again lets go.</summary>
public class Vagon : MonoBehaviour
{
    public string m_name = "";
    public Transform m_attachPoint, m_lineAttachPoints0, m_lineAttachPoints1;
    public Vector3 m_attachOffset;
    public float m_detachDistance = 2f, m_baseMass = 20f, m_hoverOffset;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public ZSFX[] m_wheelLoops = new ZSFX[0];

    [NonSerialized] Humanoid m_puller;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_puller = m_puller == character ? null : character;
        return true;
    }

    public bool IsAttached() => m_puller != null;
    public bool IsAttached(Character character) => m_puller != null && m_puller == character;
}
