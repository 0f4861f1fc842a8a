/*
 * Adds a Maxim gun mod to Valheim through BepInEx and Harmony. Awake binds the settings, makes the
 * shared HotHost and then applies every Harmony patch in the assembly, and OnDestroy undoes the
 * patches and unloads. Ammo builds a belt item by cloning a vanilla prefab, swapping in a loaded
 * mesh and its own copy of the item data. It then registers that item and a forge recipe in
 * ObjectDB, and registers a routed rpc that hands belts to the local player once ZNet has woken.
 * Feed sits under a networked gun and keeps its loaded round count in the ZDO, where only the
 * owner adds to it and caps it at Most.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Belvodex;
using Belvodex.Hot;
using Belvodex.Maxim;

namespace Belvodex.Maxim
{
    [BepInPlugin(Guid, "Maxim Gun", "1.0.0")]
    public class MaximPlugin : BaseUnityPlugin
    {
        public const string Guid = "belvodex.maxim";

        /// <summary>
        /// Static so the Harmony patches and the static classes can reach the logger and host; both
        /// are set in Awake before patching.
        /// </summary>
        public static ManualLogSource Log;
        public static HotHost Host;

        Harmony m_harmony;

        void Awake()
        {
            Log = Logger;
            // Settings must be bound before any patch runs, because every Settings getter reads
            // its entry and the entries stay null until Bind.
            Settings.Bind(Config);
            m_harmony = new Harmony(Guid);
            // The host exists before any patch can run, since the patches use it.
            Host = new HotHost(Logger, m_harmony, Path.GetDirectoryName(Info.Location), Info.Metadata.Version.ToString());
            // Applies every [HarmonyPatch] class in this assembly, OnRoutedRpc among them.
            m_harmony.PatchAll(typeof(MaximPlugin).Assembly);
            Log.LogInfo("maxim gun " + Info.Metadata.Version + " loaded");
        }

        // Unloading takes the gun off the hammer and drops everything built for it.
        void OnDestroy()
        {
            // Removes only the patches made under this plugin's id.
            m_harmony.UnpatchAll(Guid);
            Pieces.Unload();
        }
    }

    public static class Settings
    {
        static ConfigEntry<int> roundsPerMinute;
        static ConfigEntry<float> damage;
        static ConfigEntry<bool> infiniteAmmo;
        static ConfigEntry<string> gunCost;
        static ConfigEntry<string> beltCost;

        public static int RoundsPerMinute { get { return roundsPerMinute.Value; } }
        public static float Damage { get { return damage.Value; } }
        public static bool InfiniteAmmo { get { return infiniteAmmo.Value; } }
        public static string GunCost { get { return gunCost.Value; } }
        public static string BeltCost { get { return beltCost.Value; } }

        /// <summary>
        /// The getters read the entries on each access, so later config edits show up at the next
        /// read.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            roundsPerMinute = config.Bind("Gun", "RoundsPerMinute", 600, "Rounds fired a minute while the trigger is held");
            damage = config.Bind("Gun", "Damage", 15f, "Damage of one round: pierce to creatures, plain damage to everything else");
            infiniteAmmo = config.Bind("Gun", "InfiniteAmmo", false, "The gun fires without spending rounds");
            gunCost = config.Bind("Cost", "GunCost", "Iron:20,Wood:10", "Cost of the gun at the forge, as Item:amount separated by commas");
            beltCost = config.Bind("Cost", "BeltCost", "Bronze:1,LeatherScraps:2", "Cost of a belt of " + Ammo.Rounds + " rounds at the forge, as Item:amount separated by commas");
        }

        /// <summary>
        /// Reads a list such as "Iron:20,Wood:10". An entry without a colon and a whole amount above
        /// zero after it is skipped.
        /// </summary>
        public static IEnumerable<(string item, int amount)> Parse(string list)
        {
            // Runs lazily, so the list is only split when the result is enumerated; " Wood : 3"
            // gives ("Wood", 3) after trimming.
            foreach (string entry in list.Split(','))
            {
                string[] parts = entry.Split(':');
                // "Iron:0", "Iron" and "Iron:2:3" are all skipped: the amount must be above zero
                // and the entry must split into exactly two parts.
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int amount) && amount > 0 && parts[0].Trim().Length > 0)
                    yield return (parts[0].Trim(), amount);
            }
        }
    }

    public static class Ammo
    {
        public const string Prefab = "bf_maxim_belt";
        public const int Rounds = 250;
        /// <summary>
        /// The name of the vanilla prefab cloned for the belt; Ensure returns null if no prefab has
        /// it.
        /// </summary>
        const string Look = "BoltIron";

        static GameObject prefab;
        static Recipe recipe;

        public const string GiveRpc = "bf_maxim_give";

        public static GameObject Item { get { return prefab; } }

        /// <summary>
        /// Builds the belt once and caches it, so later calls return the same prefab until Unload
        /// clears it.
        /// </summary>
        public static GameObject Ensure(IEnumerable<GameObject> vanilla, Transform holder, Dictionary<string, Material> materials, float scale)
        {
            if (prefab != null) return prefab;
            GameObject look = vanilla.FirstOrDefault(go => go != null && go.name == Look);
            if (look == null) return null;
            prefab = UnityEngine.Object.Instantiate(look, holder, false);
            prefab.name = Prefab;

            // DestroyImmediate removes the old parts at once, so the new renderer and collider do
            // not sit beside them. A renderer on the root loses only the component, since
            // destroying its GameObject would destroy the prefab itself.
            foreach (LODGroup lodGroup in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lodGroup);
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer.gameObject == prefab ? (UnityEngine.Object)renderer : renderer.gameObject);
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);

            Models.Model model = Models.Load("maxim_belt");
            GameObject box = new GameObject("box") { layer = prefab.layer };
            box.transform.SetParent(prefab.transform, false);
            box.transform.localScale = Vector3.one * scale;
            box.AddComponent<MeshFilter>().sharedMesh = model.mesh;
            // Each material slot of the model is looked up by name in materials; a slot that is
            // missing there throws.
            box.AddComponent<MeshRenderer>().sharedMaterials = model.slots.Select(slot => materials[slot]).ToArray();
            BoxCollider bc = prefab.AddComponent<BoxCollider>();
            // The mesh sits on a child scaled by scale, so the root collider scales its bounds
            // too: bounds size (2,1,1) at scale 0.5 gives (1,0.5,0.5).
            bc.center = model.mesh.bounds.center * scale;
            bc.size = model.mesh.bounds.size * scale;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // MemberwiseClone is protected, hence the reflection call. Its shallow copy lets the
            // belt change its fields without touching the shared data of the cloned vanilla item,
            // while reference fields still point at the same objects.
            ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
            shared.m_name = "Maxim belt";
            shared.m_description = string.Format("A canvas belt of {0} rounds for the Maxim gun. Load it at the slot on the right side of the gun.", Rounds);
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 10f;
            shared.m_maxStackSize = 10;
            shared.m_teleportable = true;
            shared.m_icons = new[] { Models.Icon("maxim_belt") };
            drop.m_itemData.m_shared = shared;
            drop.m_itemData.m_stack = 1;
            // Belts already held from an earlier build get the new data too.
            Renew(shared);
            return prefab;
        }

        // Points the belts already in the local player's inventory at the new shared data.
        static void Renew(ItemDrop.ItemData.SharedData shared)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The Select changes each matched item, and Count forces that to happen; items are
            // matched by the display name "Maxim belt".
            int count = player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == shared.m_name).Select(i => { i.m_shared = shared; i.m_dropPrefab = prefab; return i; }).Count();
            if (count > 0) MaximPlugin.Log.LogInfo("maxim belts in the inventory renewed: " + count + " stacks");
        }

        /// <summary>
        /// Does nothing until Ensure has built the prefab. UpdateRegisters runs after adding the
        /// prefab so that ObjectDB's lookups include it.
        /// </summary>
        public static void Register(ObjectDB db, CraftingStation forge)
        {
            if (prefab == null) return;
            if (!db.m_items.Contains(prefab)) { db.m_items.Add(prefab); db.UpdateRegisters(); }
            if (recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + Prefab;
                recipe.m_item = prefab.GetComponent<ItemDrop>();
                recipe.m_amount = 1;
            }
            // The recipe is made once, but its forge and cost are rewritten on every call, so an
            // edited BeltCost applies at the next Register.
            recipe.m_craftingStation = forge;
            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach ((string item, int amount) in Settings.Parse(Settings.BeltCost))
            {
                ItemDrop drop = db.GetItemPrefab(item) == null ? null : db.GetItemPrefab(item).GetComponent<ItemDrop>();
                // A missing item only drops out of the cost; if all are missing, the belt costs
                // nothing.
                if (drop == null) { MaximPlugin.Log.LogWarning("the item " + item + " of the cost of the maxim belt was not found, it is left out"); continue; }
                resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount });
            }
            recipe.m_resources = resources.ToArray();
            // The Contains check keeps repeated calls from listing the recipe twice.
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }

        public static void RegisterGive()
        {
            // Does nothing when no routed rpc exists yet; OnRoutedRpc calls this right after
            // ZNet.Awake.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<int>(GiveRpc, OnGive);
        }

        /// <summary>
        /// Runs on the peer that receives the rpc and gives count belts to that peer's local
        /// player; nothing happens before Ensure has built the prefab.
        /// </summary>
        static void OnGive(long sender, int count)
        {
            Player player = Player.m_localPlayer;
            if (player == null || prefab == null) return;
            // AddItem reports whether the belts fit, and that result chooses the message shown.
            bool added = player.GetInventory().AddItem(prefab, count);
            player.Message(MessageHud.MessageType.Center, added ? string.Format("{0} Maxim belts", count) : "No room for the Maxim belts");
            MaximPlugin.Log.LogInfo("maxim belts given: " + count + ", " + (added ? "in the inventory" : "no room"));
        }

        /// <summary>
        /// Takes the rpc out first and then the item and recipe from a live ObjectDB. Clearing both
        /// statics makes the next Ensure and Register build them again.
        /// </summary>
        public static void Unload()
        {
            MaximPlugin.Host.UnregisterRpc(new[] { GiveRpc });
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                // UpdateRegisters only runs when the prefab was actually in the list.
                if (prefab != null && db.m_items.Remove(prefab)) db.UpdateRegisters();
                if (recipe != null) db.m_recipes.Remove(recipe);
            }
            prefab = null;
            recipe = null;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    static class OnRoutedRpc
    {
        /// <summary>
        /// ZNet.Awake makes the routed rpc, so the give rpc is registered right after it.
        /// </summary>
        static void Postfix()
        {
            Ammo.RegisterGive();
        }
    }

    public class Feed : MonoBehaviour
    {
        public const string RoundsKey = "bf_maxim_rounds";
        const string LoadRpc = "bf_maxim_load";
        /// <summary>
        /// With 250 rounds a belt, four belts fill the gun.
        /// </summary>
        public const int Most = 1000;

        ZNetView m_nview;

        void Awake()
        {
            // Looked up in the parents, so the Feed can sit on a child of the networked object;
            // the rpc is only registered when a ZDO exists.
            m_nview = GetComponentInParent<ZNetView>();
            if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<int>(LoadRpc, OnLoad);
        }

        /// <summary>
        /// Reads 0 whenever the view is missing or invalid.
        /// </summary>
        public int Loaded { get { return m_nview == null || !m_nview.IsValid() ? 0 : m_nview.GetZDO().GetInt(RoundsKey, 0); } }

        // If the gun has room for a belt, consumes a belt from the user's inventory
        // and adds its rounds on the owner by rpc.
        public bool Load(Humanoid user)
        {
            if (m_nview == null || !m_nview.IsValid() || Ammo.Item == null) return false;
            Inventory inventory = user.GetInventory();
            string id = Ammo.Item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            if (inventory.CountItems(id) == 0)
            {
                user.Message(MessageHud.MessageType.Center, "You have no Maxim belt");
                return false;
            }
            // A belt loads only if all its rounds fit: 750 + 250 = 1000 passes, while 800 + 250 =
            // 1050 is refused.
            if (Loaded + Ammo.Rounds > Most)
            {
                user.Message(MessageHud.MessageType.Center, string.Format("The gun holds {0} rounds", Most));
                return false;
            }
            // The belt leaves the inventory before the rpc is sent, so the count is updated on the
            // owner and not here.
            inventory.RemoveItem(id, 1);
            // With no target the rpc goes to the object's owner, which is the only peer that
            // writes the count in OnLoad.
            m_nview.InvokeRPC(LoadRpc, Ammo.Rounds);
            // Sent to every peer.
            m_nview.InvokeRPC(ZNetView.Everybody, Gun.LoadShowRpc);
            user.Message(MessageHud.MessageType.Center, string.Format("A belt of {0} rounds is in", Ammo.Rounds));
            return true;
        }

        void OnLoad(long sender, int rounds)
        {
            // Non-owners ignore the rpc, so only one peer writes the ZDO value.
            if (!m_nview.IsOwner()) return;
            ZDO zdo = m_nview.GetZDO();
            // The cap holds even if two loads arrive close together: 900 + 250 is stored as 1000.
            zdo.Set(RoundsKey, Mathf.Min(Most, zdo.GetInt(RoundsKey, 0) + rounds));
        }
    }
}
