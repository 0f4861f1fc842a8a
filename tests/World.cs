/*
 * Builds a fresh game world for each test around the plugin, and tears it down when disposed. The
 * constructor points the loader's config path at a new temporary folder and writes the given
 * config text there. It then seeds the random generator and loads the plugin, before Wake brings
 * up the network, scene and object database. Place, Loaded, Man, Run and Fire then drive a gun as
 * the game would. The config path, local player and game singletons are static, so tests run one
 * at a time and each World must be disposed before the next is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belvodex.Maxim;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maxim.Tests
{
    /// <summary>
    /// The plugin loaded through the loader, with a config file as given, then the game's
    /// network, scene and object database woken with the game's content so that the plugin's
    /// patches build the gun, and a local player. Disposing destroys it all.
    /// </summary>
    sealed class World : IDisposable
    {
        public readonly MaximPlugin Plugin;
        public readonly List<GameObject> Content = global::Content.Prefabs();
        public readonly Player Me;
        public readonly string ConfigFile;

        public World(string config = "", bool wake = true)
        {
            // A new folder for each world, so a config written by one test is never read by
            // another; Dispose deletes it.
            Paths.ConfigPath = Directory.CreateTempSubdirectory("maxim").FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, MaximPlugin.Guid + ".cfg");
            File.WriteAllText(ConfigFile, config);
            // Seeded before the plugin loads, so random draws repeat the same way from run to run.
            UnityEngine.Random.InitState(3);
            Plugin = (MaximPlugin)Chainloader.Load(typeof(MaximPlugin));
            Me = Person<Player>("Me", Character.Faction.Players, Vector3.zero);
            Me.m_playerID = 7;
            Player.m_localPlayer = Me;
            // Passing false lets a test load the plugin first and call Wake itself, for example
            // with fewer prefabs.
            if (wake) Wake(Content);
        }

        public void Wake(IEnumerable<GameObject> prefabs)
        {
            var main = new GameObject("_GameMain");
            // Components added to an inactive object wake only at SetActive(true). ZNetScene's
            // Awake therefore indexes the prefabs added below by name hash; added after
            // activation, they would not be indexed.
            main.SetActive(false);
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
            main.AddComponent<ObjectDB>().m_items.AddRange(global::Content.Items(prefabs));
            main.SetActive(true);
        }

        public static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        public static List<string> Log => MaximPlugin.Log.Lines;

        /// <summary>
        /// Needs Wake first, or the scene has no entry for the gun's prefab and the lookup throws.
        /// </summary>
        public Gun Place() => UnityEngine.Object.Instantiate(ZNetScene.instance.m_namedPrefabs[Pieces.Prefab.GetStableHashCode()], Vector3.zero, Quaternion.identity).GetComponent<Gun>();

        /// <summary>A placed gun with a belt loaded and the show over.</summary>
        public Gun Loaded()
        {
            Gun gun = Place();
            Me.GetInventory().AddItem(Ammo.Item, 1);
            gun.GetComponentInChildren<Slot>().Interact(Me, false, false);
            Run(2f);
            return gun;
        }

        public static T Person<T>(string name, Character.Faction faction, Vector3 at, float size = 2f) where T : Character
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = Vector3.one * size;
            T person = go.AddComponent<T>();
            person.m_name = name;
            person.m_faction = faction;
            person.m_health = 1000f;
            return person;
        }

        /// <summary>Takes the grips and looks at a point.</summary>
        public void Man(Gun gun, Vector3 at)
        {
            gun.GetComponentInChildren<Grips>().Interact(Me, false, false);
            Me.SetLookDir(at - gun.m_muzzle.position);
        }

        /// <summary>Runs frames with the player's input of each frame, as the game does.</summary>
        public void Run(float seconds, bool attack = false)
            => Engine.Run(seconds, () => Me.SetControls(Vector3.zero, attack, attack, false, false, false, false, false));

        public void Fire(float seconds) => Run(seconds, true);

        /// <summary>
        /// Null when no hud exists, and it throws when there is more than one; HudPart needs
        /// exactly one.
        /// </summary>
        public static MaximHud Hud => Engine.All<MaximHud>().SingleOrDefault();

        public static T HudPart<T>(string name) where T : Component => Hud.GetComponentsInChildren<T>(true).First(c => c.name == name);

        public static ZDO Zdo(Gun gun) => gun.GetComponent<ZNetView>().GetZDO();

        public void Dispose()
        {
            // Touch count is static input state that a test may have set, so it goes back to 0
            // here.
            Engine.Reset();
            Input.touchCount = 0;
            Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
