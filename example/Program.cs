// Plays the mod loader's and the game's part for one short session with the gun, through the
// mod's own classes and the stand-ins in stubs/.
using System;
using System.IO;
using System.Linq;
using Belvodex.Maxim;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
UnityEngine.Random.InitState(1);

// The loader: the plugin wakes and applies its patches.
Chainloader.Load(typeof(MaximPlugin));

// The game: network, scene and object database wake together, so the patches build the gun.
var content = Content.Prefabs();
var main = new GameObject("_GameMain");
main.SetActive(false);
main.AddComponent<ZNet>();
main.AddComponent<ZNetScene>().m_prefabs.AddRange(content);
main.AddComponent<ObjectDB>().m_items.AddRange(Content.Items(content));
main.SetActive(true);
GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
Console.WriteLine("on the hammer: " + string.Join(", ", hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.name)));

Player player = new GameObject("Player").AddComponent<Player>();
player.m_name = "Player";
player.m_playerID = 7;
Player.m_localPlayer = player;
player.GetInventory().AddItem(Ammo.Item, 2);

var troll = new GameObject("Troll") { layer = LayerMask.NameToLayer("character") };
troll.transform.position = new Vector3(0f, 1.5f, 14f);
troll.AddComponent<BoxCollider>().size = new Vector3(1.5f, 3f, 1.5f);
Character creature = troll.AddComponent<Character>();
creature.m_name = "Troll";
creature.m_faction = Character.Faction.ForestMonsters;
creature.m_health = 800f;
float before = creature.m_health;

// The session: place the gun, pull it and let go, load a belt, man it, fire, stand up.
GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.m_namedPrefabs[Pieces.Prefab.GetStableHashCode()], Vector3.zero, Quaternion.identity);
Gun gun = placed.GetComponent<Gun>();
Handle handle = placed.GetComponentInChildren<Handle>();
Slot slot = placed.GetComponentInChildren<Slot>();
Grips grips = placed.GetComponentInChildren<Grips>();
Console.WriteLine("handle: " + handle.GetHoverText());
handle.Interact(player, false, false);
Console.WriteLine("handle: " + handle.GetHoverText());
handle.Interact(player, false, false);
slot.Interact(player, false, false);
Engine.Run(1.5f);
Console.WriteLine("slot: " + slot.GetHoverText());
grips.Interact(player, false, false);
Console.WriteLine("grips: " + grips.GetHoverText());
player.SetLookDir(troll.transform.position - gun.m_muzzle.position);
// The game hands the player's input to SetControls every frame: the attack held for 3 s, then let go.
Frames(3f, true);
Frames(0.5f, false);
TMP_Text hud = Engine.All<MaximHud>().Single().GetComponentsInChildren<TMP_Text>().First(t => t.name == "rounds");
Console.WriteLine("hud: " + hud.text + ", heat " + gun.Heat.ToString("0"));
grips.Interact(player, false, false);

Console.WriteLine($"rounds left {gun.Rounds}, heat {gun.Heat:0}, troll health {before:0} -> {creature.m_health:0}");
Console.WriteLine("messages: " + string.Join(" | ", player.m_messages));

void Frames(float seconds, bool attack) => Engine.Run(seconds, () => player.SetControls(Vector3.zero, attack, attack, false, false, false, false, false));
