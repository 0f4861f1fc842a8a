// Stand-in for the game's own content that the mod looks up by name: small prefabs under an
// inactive holder, for ZNetScene.m_prefabs, and the items among them for ObjectDB.m_items.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds small named prefabs under one holder that is set inactive and returns only the top-level
/// ones, since children given a parent are left out of the list. Items keeps those that carry an
/// ItemDrop, and the hammer's piece table lists the two beams, the cart, the forge and the smelter.
/// </summary>
public static class Content
{
    public static List<GameObject> Prefabs()
    {
        var holder = new GameObject("_GameContent");
        holder.SetActive(false);
        var all = new List<GameObject>();

        GameObject Add(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ?? holder.transform, false);
            if (parent == null) all.Add(go);
            return go;
        }

        ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            ItemDrop drop = Add(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = stack };
            return drop;
        }

        EffectList Effect(string name) => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Add(name) } } };

        GameObject Piece(string name, string material)
        {
            GameObject go = Add(name);
            go.AddComponent<Piece>().m_name = "$piece_" + name;
            go.AddComponent<WearNTear>();
            var look = new Material(Shader.Find("Custom/Piece")) { name = material };
            look.SetFloat("_MoveableObject", 0f);
            look.SetFloat("_ValueNoise", 1f);
            Add("new", go.transform).AddComponent<MeshRenderer>().sharedMaterials = new[] { look };
            return go;
        }

        var pieces = new List<GameObject> { Piece("wood_beam", "woodwall"), Piece("woodiron_beam", "Ironbeam_mat") };

        GameObject cart = Add("Cart");
        GameObject loop = Add("wheel_loop", cart.transform);
        loop.AddComponent<ZSFX>();
        loop.AddComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        cart.AddComponent<Vagon>().m_wheelLoops = new[] { loop.GetComponent<ZSFX>() };
        pieces.Add(cart);

        GameObject forge = Add("forge");
        forge.AddComponent<Piece>().m_placeEffect = Effect("vfx_Place_forge");
        WearNTear wear = forge.AddComponent<WearNTear>();
        wear.m_hitEffect = Effect("vfx_HitSparks");
        wear.m_destroyedEffect = Effect("vfx_destroyed");
        forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
        pieces.Add(forge);

        GameObject smelter = Add("smelter");
        smelter.AddComponent<Piece>();
        Add("smoke", smelter.transform).AddComponent<ParticleSystem>();
        pieces.Add(smelter);

        Add("bolt_iron").AddComponent<Projectile>().m_hitEffects = Effect("vfx_arrowhit");

        ItemDrop bolt = Item("BoltIron", ItemDrop.ItemData.ItemType.Ammo, 100);
        bolt.gameObject.AddComponent<BoxCollider>();
        GameObject model = Add("model", bolt.transform);
        model.AddComponent<LODGroup>();
        model.AddComponent<MeshRenderer>();

        foreach (string name in new[] { "Iron", "Wood", "Bronze", "LeatherScraps" }) Item(name, ItemDrop.ItemData.ItemType.Material, 50);

        GameObject dig = Add("digg_v3");
        dig.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_raiseDelta = -0.5f, m_raisePower = 1f, m_raiseRadius = 1f, m_smoothRadius = 2f, m_levelRadius = 1f, m_paintRadius = 1f };
        Item("PickaxeIron", ItemDrop.ItemData.ItemType.Tool, 1).m_itemData.m_shared.m_spawnOnHitTerrain = dig;

        PieceTable table = Add("_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces = pieces;
        Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1).m_itemData.m_shared.m_buildPieces = table;
        return all;
    }

    public static List<GameObject> Items(IEnumerable<GameObject> prefabs) => prefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
}
