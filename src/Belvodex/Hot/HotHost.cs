/*
 * Gives the Maxim plugin one host object that carries its logger, its Harmony instance, its
 * version and the folder its dll sits in. The host resolves and lists asset files shipped in that
 * folder, and adds prefabs to a ZNetScene by replacing any with the same name. It also drops
 * routed rpc handlers by name. ModFiles holds the lookup that AssetPath uses: the nested path
 * first, then the bare file name at the top of the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Hot
{
    public sealed class HotHost
    {
        readonly string folder;

        public Dictionary<string, string> Handover { get; } = new Dictionary<string, string>();

        public bool InSync { get; internal set; } = true;

        /// <summary>
        /// Internal, so only this assembly makes a host; MaximPlugin.Awake passes the dll's
        /// directory and the plugin version.
        /// </summary>
        internal HotHost(ManualLogSource log, Harmony harmony, string folder, string version)
        {
            Log = log;
            Harmony = harmony;
            this.folder = folder;
            Version = version;
        }

        public string Name { get { return "maxim"; } }

        public ManualLogSource Log { get; }

        public Harmony Harmony { get; }

        public bool Reloading { get { return false; } }

        public string Version { get; }

        /// <summary>
        /// False while no ZNet exists, since it only asks ZNet.instance when that is set.
        /// </summary>
        public bool IsDedicatedServer { get { return ZNet.instance != null && ZNet.instance.IsDedicated(); } }

        public string AssetPath(string relative)
        {
            string path = ModFiles.Find(folder, relative);
            if (path != null) return path;
            // The message names the plugin version and the missing relative path, so a partial
            // install is easy to spot in the log.
            throw new FileNotFoundException("Maxim Gun " + Version + " has no " + relative + " next to its dll, install the whole mod folder");
        }

        public byte[] ReadAsset(string relative)
        {
            return File.ReadAllBytes(AssetPath(relative));
        }

        public IEnumerable<string> Assets(string under)
        {
            // Callers use '/' in under; it becomes the platform separator before the directory
            // check.
            string dir = Path.Combine(folder, under.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            // Each full path loses the folder and the separator after it, then turns back to '/'
            // separators, so a file in folder/models/a.obj comes out as "models/a.obj"; the result
            // is sorted so callers get a stable order.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(path => path.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(path => path);
        }

        public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs)
        {
            // Only the scene that is ZNetScene.instance also gets its name lookup updated; any
            // other scene only has its list changed.
            bool live = ZNetScene.instance == scene;
            foreach (GameObject prefab in prefabs)
            {
                // Dropping entries with the same name first means a repeated call replaces a
                // prefab instead of listing it twice; null entries are passed over.
                scene.m_prefabs.RemoveAll(p => p != null && p.name == prefab.name);
                scene.m_prefabs.Add(prefab);
                // The lookup is keyed by the stable hash of the prefab name, matching how
                // UnregisterRpc keys rpc names.
                if (live) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        public void UnregisterRpc(IEnumerable<string> names)
        {
            if (ZRoutedRpc.instance == null) return;
            foreach (string name in names) ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
        }
    }

    internal static class ModFiles
    {
        internal static string Find(string folder, string relative)
        {
            // For "models/gun.png" this tries folder/models/gun.png, then folder/gun.png, and
            // returns null if neither exists.
            string path = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path)) return path;
            string flat = Path.Combine(folder, Path.GetFileName(path));
            return File.Exists(flat) ? flat : null;
        }
    }
}
