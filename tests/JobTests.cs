/*
 * Runs each player-facing job of the maxim gun mod end to end inside a World test harness, one
 * fact per job. Each test builds its own World, disposed by using, then usually places or loads a
 * gun. It drives the gun with Man, Fire and Run, which advance simulated time. Results are read
 * back from the gun's fields, the networked ZDO keys, the player's messages and hits, the HUD
 * parts and the shared log. Several tests write ZDO keys, including millisecond timestamps,
 * directly to skip ahead. Static state such as MaximHud's touched flag outlives a test, so J12
 * puts it back by reflection.
 */
using System.IO;
using System.Linq;
using Belvodex.Maxim;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Maxim.Tests
{
    /// <summary>One test a job of shared/JOBS.md, numbered as there.</summary>
    public class JobTests
    {
        /// <summary>
        /// Prefix that every hover text puts before its action, so expected strings are built as
        /// text, newline, Key, action.
        /// </summary>
        const string Key = "[<color=yellow><b>E</b></color>] ";

        [Fact]
        public void J01_LoadTheMod()
        {
            // With wake false the plugin loads and writes its config, but the scene is not woken,
            // so only loading, config and patching are checked here.
            using var w = new World(wake: false);
            Assert.Contains("[Info:Maxim Gun] maxim gun 1.0.0 loaded", World.Log);
            string config = File.ReadAllText(w.ConfigFile);
            // The config file must hold every default: 600 rounds a minute, 15 damage, finite ammo
            // and both cost strings in Item:Amount form.
            foreach (string key in new[] { "RoundsPerMinute = 600", "Damage = 15", "InfiniteAmmo = false", "GunCost = Iron:20,Wood:10", "BeltCost = Bronze:1,LeatherScraps:2" })
                Assert.Contains(key, config);
            // A models/ path resolves to a models folder beside the plugin's dll.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(MaximPlugin).Assembly.Location), "models", "maxim.obj"), MaximPlugin.Host.AssetPath("models/maxim.obj"));
            // The scene Awake patch must be registered under the plugin's Guid, which J17 later
            // checks is gone after unloading.
            Assert.Contains(MaximPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "Awake")).Owners);
        }

        [Fact]
        public void J02_GunAndBeltInTheScene()
        {
            using var w = new World();
            // Prefabs are looked up by stable hash of their name, as the scene keys them.
            Assert.Equal(Pieces.Prefab, ZNetScene.instance.m_namedPrefabs[Pieces.Prefab.GetStableHashCode()].name);
            GameObject belt = ZNetScene.instance.m_namedPrefabs[Ammo.Prefab.GetStableHashCode()];
            Assert.Equal("Maxim belt", belt.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // A vanilla item keeps its own name, showing that registering the belt leaves other
            // items alone.
            Assert.Equal("$item_boltiron", ObjectDB.instance.GetItemPrefab("BoltIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // The belt carries no LODGroup anywhere, inactive children included.
            Assert.Empty(belt.GetComponentsInChildren<LODGroup>(true));
        }

        [Fact]
        public void J02_MissingMaterialsTurnTheGunOff()
        {
            using var w = new World(wake: false);
            // Stripping the vanilla beam's materials before waking makes the lookup that the gun's
            // look depends on fail.
            w.Content.Single(p => p.name == "woodiron_beam").GetComponentInChildren<MeshRenderer>(true).sharedMaterials = new Material[0];
            w.Wake(w.Content);
            // The gun must be switched off as a whole: logged as an error, and kept out of both
            // the scene prefabs and the hammer.
            Assert.Contains("[Error:Maxim Gun] the vanilla materials were not found, the maxim gun is off", World.Log);
            Assert.DoesNotContain(ZNetScene.instance.m_prefabs, p => p.name == Pieces.Prefab);
            Assert.DoesNotContain(World.Hammer.m_pieces, p => p.name == Pieces.Prefab);
        }

        [Fact]
        public void J03_GunOnTheHammerAndBeltRecipe()
        {
            using var w = new World();
            Piece piece = World.Hammer.m_pieces.Single(p => p.name == Pieces.Prefab).GetComponent<Piece>();
            Assert.Equal("forge", piece.m_craftingStation.name);
            // The gun's default cost of Iron:20 and Wood:10 reaches the piece in that order.
            Assert.Equal(new[] { ("Iron", 20), ("Wood", 10) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            Recipe recipe = ObjectDB.instance.m_recipes.Single();
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal(new[] { ("Bronze", 1), ("LeatherScraps", 2) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));

            // A database that copies a vanilla one gets the gun, the belt and its recipe again, once.
            var vanilla = new GameObject("vanilla");
            vanilla.SetActive(false);
            vanilla.AddComponent<ObjectDB>().m_items = Content.Items(w.Content);
            // Copying a vanilla database into the live one reruns the registration, which must not
            // leave duplicates.
            ObjectDB.instance.CopyOtherDB(vanilla.GetComponent<ObjectDB>());
            // Exactly one belt item, one recipe and one hammer entry after the copy.
            Assert.Single(ObjectDB.instance.m_items, i => i.name == Ammo.Prefab);
            Assert.Single(ObjectDB.instance.m_recipes);
            Assert.Single(World.Hammer.m_pieces, p => p.name == Pieces.Prefab);
        }

        [Fact]
        public void J04_PlaceTheGun()
        {
            using var w = new World();
            Gun gun = w.Place();
            Assert.True(gun.enabled && gun.IsValid());
            Assert.True(gun.m_swivel.IsChildOf(gun.transform) && gun.m_muzzle.IsChildOf(gun.m_barrel));
            // The centre of mass is the base offset scaled by 2.16; with (0, -0.06, -0.2) that
            // gives (0, -0.1296, -0.432).
            Assert.Equal(new Vector3(0f, -0.06f, -0.2f) * 2.16f, gun.GetComponent<Rigidbody>().centerOfMass);
            Assert.EndsWith("Shoot", gun.GetComponentInChildren<Grips>().GetHoverText());
            // An empty gun still shows its state: 0 rounds and 0 of 4 belts.
            Assert.StartsWith("Maxim gun, 0 rounds, 0 of 4 belts", gun.GetComponentInChildren<Slot>().GetHoverText());
            Assert.True(gun.GetComponentInChildren<Handle>().Interact(w.Me, false, false));
            // The parts that take no action are marked with Inert.
            Assert.NotEmpty(gun.GetComponentsInChildren<Inert>());
        }

        [Fact]
        public void J05_HoverTexts()
        {
            using var w = new World();
            Gun gun = w.Loaded();
            // Writing the rounds straight to the ZDO shows that hover texts read the shared state,
            // not a local count.
            World.Zdo(gun).Set(Feed.RoundsKey, 251);
            Grips grips = gun.GetComponentInChildren<Grips>();
            Assert.Equal("Maxim gun, 251 rounds\n" + Key + "Shoot", grips.GetHoverText());
            // 251 rounds show as 2 of 4 belts: 250 fill one belt and the one left over starts a
            // second, in a gun that holds 4 × 250 = 1000.
            Assert.Equal("Maxim gun, 251 rounds, 2 of 4 belts\n" + Key + "Load a belt", gun.GetComponentInChildren<Slot>().GetHoverText());
            // Once seated, the grips text changes to Let go and drops the belt count.
            grips.Interact(w.Me, false, false);
            Assert.Equal("Maxim gun, 251 rounds\n" + Key + "Let go", grips.GetHoverText());
            Handle handle = gun.GetComponentInChildren<Handle>();
            Assert.Equal("Maxim gun\n" + Key + "Pull", handle.GetHoverText());
            handle.Interact(w.Me, false, false);
            Assert.Equal("Maxim gun\n" + Key + "Let go", handle.GetHoverText());
            // Inert parts give empty hover text and name, so nothing shows when looking at them.
            Assert.All(gun.GetComponentsInChildren<Inert>(), i => Assert.Equal("", i.GetHoverText() + i.GetHoverName()));
        }

        [Fact]
        public void J06_PullTheGun()
        {
            using var w = new World();
            Gun gun = w.Place();
            Handle handle = gun.GetComponentInChildren<Handle>();
            Vagon vagon = gun.GetComponent<Vagon>();
            // The first plain interact attaches the player to the cart.
            Assert.True(handle.Interact(w.Me, false, false));
            Assert.True(vagon.IsAttached(w.Me));
            // A call with the second flag set is refused and leaves the attachment as it is.
            Assert.False(handle.Interact(w.Me, true, false));
            // A second plain interact detaches, so the handle toggles.
            Assert.True(handle.Interact(w.Me, false, false));
            Assert.False(vagon.IsAttached());
            // With the cart component gone, one frame lets the destroy take effect, and the handle
            // then refuses to act.
            Object.Destroy(vagon);
            w.Run(0.02f);
            Assert.False(handle.Interact(w.Me, false, false));
        }

        [Fact]
        public void J07_LoadABelt()
        {
            using var w = new World();
            Gun gun = w.Place();
            Slot slot = gun.GetComponentInChildren<Slot>();
            // Two belts are given so that one remains after the load, for the second load at the
            // end.
            w.Me.GetInventory().AddItem(Ammo.Item, 2);
            Assert.True(slot.Interact(w.Me, false, false));
            Assert.Equal(1, w.Me.GetInventory().CountItems("Maxim belt"));
            // One belt gives 250 rounds, so 0 + 250 = 250.
            Assert.Equal(250, gun.Rounds);
            Assert.Contains("A belt of 250 rounds is in", w.Me.m_messages);
            // The show blocks a second load while the strip slides in and the crank turns twice.
            Assert.True(gun.Loading);
            // While Loading is true, both interact and using an item at the slot are refused, and
            // no belt is spent.
            Assert.False(slot.Interact(w.Me, false, false));
            Assert.False(slot.UseItem(w.Me, w.Me.GetInventory().GetAllItems()[0]));
            w.Run(0.3f);
            // At 0.3 s the strip is still sliding in, somewhere between 0.35 and its resting 0.11.
            Assert.InRange(gun.m_strip.localPosition.x, 0.11f, 0.35f);
            Assert.True(gun.m_strip.gameObject.activeSelf && gun.m_box.gameObject.activeSelf);
            w.Run(1.2f);
            Assert.False(gun.Loading);
            // After 1.5 s in all the show is over and the strip rests at 0.105.
            Assert.Equal(0.105f, gun.m_strip.localPosition.x, 3);
            // The show plays the belt sound once, then the cock sound twice, in that order.
            Assert.Equal(new[] { gun.m_beltSound, gun.m_cockSound, gun.m_cockSound }, gun.m_mech.Played);
            // After the show a second belt goes in through UseItem: 250 + 250 = 500.
            Assert.True(slot.UseItem(w.Me, w.Me.GetInventory().GetAllItems()[0]));
            Assert.Equal(500, gun.Rounds);
        }

        [Fact]
        public void J08_ManTheGun()
        {
            using var w = new World();
            Gun gun = w.Place();
            Grips grips = gun.GetComponentInChildren<Grips>();
            Assert.True(grips.Interact(w.Me, false, false));
            Assert.Same(gun, w.Me.GetDoodadController());
            // Gun.Manned is static, so it names the gun manned on this machine for code with no
            // player at hand.
            Assert.Same(gun, Gun.Manned);
            Assert.True(w.Me.IsAttached());
            Assert.Equal(gun.m_seat.position, w.Me.transform.position);
            Assert.NotNull(World.Hud);
            // User holds the seated player's ID, 7 for the test player, which RuleTests relies on.
            Assert.Equal(7L, gun.User);
            grips.Interact(w.Me, false, false);
            // Letting go takes a frame to settle before the controller, the HUD and User are
            // cleared.
            w.Run(0.02f);
            Assert.Null(w.Me.GetDoodadController());
            Assert.Null(World.Hud);
            Assert.Equal(0L, gun.User);
        }

        [Fact]
        public void J09_Aim()
        {
            using var w = new World();
            Gun gun = w.Place();
            // The target is 10 m along +x from the muzzle, a yaw of 90 degrees.
            w.Man(gun, new Vector3(10f, 0f, 0f) + gun.m_muzzle.position);
            w.Run(0.2f);
            // After 0.2 s the swivel has turned 48 degrees, a rate of 240 degrees a second.
            Assert.Equal(48f, Quaternion.Angle(Quaternion.identity, gun.m_swivel.localRotation), 0);
            w.Run(0.5f);
            // At 240 degrees a second, 90 degrees takes 0.375 s, so by 0.7 s the swivel points
            // fully along +x.
            Assert.Equal(Quaternion.Euler(0f, 90f, 0f).x, gun.m_swivel.localRotation.x, 3);
            Assert.Equal(Quaternion.Euler(0f, 90f, 0f).y, gun.m_swivel.localRotation.y, 3);
        }

        [Fact]
        public void J10_Fire()
        {
            using var w = new World();
            Gun gun = w.Loaded();
            // The troll stands 150 m away, far enough for the round's flight time to show.
            Character troll = World.Person<Character>("Troll", Character.Faction.ForestMonsters, new Vector3(0f, 1.5f, 150f), 8f);
            w.Man(gun, troll.transform.position);
            // A 0.02 s press fires exactly one round.
            w.Fire(0.02f);
            w.Run(0.4f);
            // At 0.4 s the round is still in flight: nothing is hit yet and its line is the only
            // one enabled.
            Assert.Empty(troll.m_hits);
            Assert.Single(gun.GetComponentsInChildren<LineRenderer>(), l => l.name == "round" && l.enabled);
            w.Run(0.2f);
            // The hit lands between 0.4 and 0.6 s, doing the default 15 pierce damage, and it is
            // credited to the player.
            Assert.Equal(15f, troll.m_hits.Single().m_damage.m_pierce);
            Assert.Same(w.Me, troll.m_hits[0].GetAttacker());

            // A full second at 600 rounds a minute fires 10 more rounds: 11 hits, 250 − 11 = 239
            // left.
            w.Fire(1f);
            w.Run(1f);
            Assert.Equal(11, troll.m_hits.Count);
            Assert.Equal(239, gun.Rounds);
            // The count left is stored in the ZDO too, so other machines see it.
            Assert.Equal(239, World.Zdo(gun).GetInt(Feed.RoundsKey));
            Assert.Equal(11, gun.m_voices.Sum(v => v.Played.Count));
            // Firing must not start a melee swing by the player.
            Assert.Equal(0, w.Me.m_swings);
        }

        [Fact]
        public void J10_EmptyGunGivesTheLoadHint()
        {
            using var w = new World();
            Gun gun = w.Place();
            w.Man(gun, Vector3.forward * 10f);
            w.Fire(0.5f);
            // An empty gun only hints where to load, once, and plays no shot sound.
            Assert.Equal(new[] { "No rounds. Load a belt at the slot on the right of the gun" }, w.Me.m_messages);
            Assert.Equal(0, gun.m_voices.Sum(v => v.Played.Count));
        }

        [Fact]
        public void J11_HeatAndJam()
        {
            // 6000 rounds a minute is 100 a second, and infinite ammo keeps the gun firing however
            // long the press.
            using var w = new World("[Gun]\nRoundsPerMinute = 6000\nInfiniteAmmo = true\n");
            Gun gun = w.Place();
            w.Man(gun, Vector3.forward * 100f);
            // 3.01 s at 100 a second is about 301 shots, and each shot adds 1 heat, so heat is
            // 301.
            w.Fire(3.01f);
            // At this heat the gun steams but does not yet glow.
            Assert.Equal(301f, gun.Heat, 0);
            Assert.True(gun.m_steam.emission.rateOverTime.constant > 0f);
            Assert.False(gun.m_glow.enabled);
            // 3.5 s more brings heat near 650; the gun now glows and burns the hands of the one
            // holding it.
            w.Fire(3.5f);
            Assert.True(gun.m_glow.enabled);
            Assert.Contains("The gun is too hot, it burns your hands", w.Me.m_messages);
            // Every burn does 4 fire damage, and at least one must land.
            Assert.True(w.Me.m_hits.All(h => h.m_damage.m_fire == 4f) && w.Me.m_hits.Count > 0);
            // 2 s more reaches 800, where heat stops rising and the gun jams for 20 s.
            w.Fire(2f);
            Assert.Equal(800f, gun.Heat);
            Assert.InRange(gun.JamLeft, 19f, 20f);
            Assert.Contains("The gun jammed from the heat, 20 s", w.Me.m_messages);
            // The last shot was the one that jammed; cooling starts 3 s after it, at 25 a second.
            float last = Time.time - (20f - gun.JamLeft);
            w.Run(7f);
            // Heat falls 25 a second once 3 s have passed since the jam. For example, a jam 0.5 s
            // before the run leaves 7.5 − 3 = 4.5 s of cooling: 800 − 4.5 × 25 = 687.5.
            Assert.Equal(800f - (Time.time - last - 3f) * 25f, gun.Heat, 2);
        }

        [Fact]
        public void J12_Hud()
        {
            using var w = new World();
            Gun gun = w.Loaded();
            ZDO zdo = World.Zdo(gun);
            // Heat 700 with a heat time of 0 and a jam ending in 5 s, as millisecond timestamps,
            // puts the HUD straight into the jammed state.
            zdo.Set("bf_maxim_heat", 700f);
            zdo.Set("bf_maxim_heat_time", 0L);
            zdo.Set("bf_maxim_jam", (long)((Time.time + 5f) * 1000f));
            w.Man(gun, Vector3.forward * 10f);
            w.Run(0.1f);
            Assert.Equal("Jammed, 5 s", World.HudPart<TMP_Text>("rounds").text);
            // At heat 700 the heat bar is 280 wide.
            Assert.Equal(280f, World.HudPart<RectTransform>("fill").sizeDelta.x, 0);
            // At 700 the bar's colour sits halfway between orange and red.
            Assert.Equal(Color.Lerp(new Color(1f, 0.55f, 0.10f, 0.95f), new Color(0.95f, 0.15f, 0.10f, 1f), 0.5f), World.HudPart<Image>("fill").color);
            w.Run(5f);
            // After the jam the rounds text returns to the count, 250.
            Assert.Equal("250 rounds", World.HudPart<TMP_Text>("rounds").text);
            // Below 600, the colour runs from grey to orange in step with heat over 600.
            Assert.Equal(Color.Lerp(new Color(0.75f, 0.75f, 0.75f, 0.9f), new Color(1f, 0.55f, 0.10f, 0.95f), gun.Heat / 600f), World.HudPart<Image>("fill").color);

            Assert.False(World.HudPart<Image>("fire").gameObject.activeSelf);
            // One touch makes the HUD show its fire and leave buttons.
            Input.touchCount = 1;
            w.Run(0.02f);
            var fire = World.HudPart<UnityEngine.EventSystems.EventTrigger>("fire");
            Assert.True(fire.gameObject.activeSelf && World.HudPart<Image>("leave").gameObject.activeSelf);
            // The fire button fires while held: 0.5 s at 10 a second is 5 rounds, 250 − 5 = 245.
            fire.OnPointerDown(null);
            w.Run(0.5f);
            fire.OnPointerUp(null);
            w.Run(0.5f);
            Assert.Equal(245, gun.Rounds);
            // The leave button stops the seat control on a click.
            World.HudPart<UnityEngine.EventSystems.EventTrigger>("leave").OnPointerClick(null);
            Assert.Null(w.Me.GetDoodadController());
            // touched is a static flag of MaximHud that outlives this test; setting it back to
            // false keeps the touch buttons out of later tests.
            AccessTools.Field(typeof(MaximHud), "touched").SetValue(null, false);
        }

        [Fact]
        public void J13_Leave()
        {
            using var w = new World();
            Gun gun = w.Loaded();
            w.Man(gun, Vector3.forward * 10f);
            w.Fire(0.5f);
            // The firing flag is shared through the ZDO while the trigger is held.
            Assert.True(World.Zdo(gun).GetBool("bf_maxim_firing"));
            // Leaving clears the flag, the user, the attachment, the HUD and Gun.Manned together
            // after one frame.
            w.Me.StopDoodadControl();
            w.Run(0.02f);
            Assert.False(World.Zdo(gun).GetBool("bf_maxim_firing"));
            Assert.Equal(0L, gun.User);
            Assert.False(w.Me.IsAttached());
            Assert.Null(World.Hud);
            Assert.Null(Gun.Manned);

            w.Man(gun, Vector3.forward * 10f);
            // Destroying a manned gun must still free the player and remove the HUD.
            Object.Destroy(gun.gameObject);
            w.Run(0.02f);
            Assert.Null(w.Me.GetDoodadController());
            Assert.False(w.Me.IsAttached());
            Assert.Null(World.Hud);
        }

        [Fact]
        public void J14_SharedState()
        {
            using var w = new World();
            Gun gun = w.Loaded();
            // One metre up over 10 forward is a pitch of atan(0.1), about 5.7 degrees.
            w.Man(gun, gun.m_muzzle.position + new Vector3(0f, 1f, 10f));
            w.Fire(0.5f);
            w.Run(0.2f);
            ZDO zdo = World.Zdo(gun);
            Assert.Equal(5.7f, zdo.GetFloat("bf_maxim_pitch"), 0);
            Assert.Equal(245, zdo.GetInt(Feed.RoundsKey));
            // Five shots add 5 heat, and the heat time is the last shot's time in milliseconds,
            // near 2.4 s.
            Assert.Equal(5f, zdo.GetFloat("bf_maxim_heat"));
            Assert.InRange(zdo.GetLong("bf_maxim_heat_time"), 2400L, 2440L);
            w.Me.StopDoodadControl();

            // A gun that is not manned here follows the stored angles and shows the firing only.
            Character troll = World.Person<Character>("Troll", Character.Faction.ForestMonsters, new Vector3(10f, 1.1f, 0f), 3f);
            // With no user here, the gun takes its yaw, pitch and firing state from the ZDO, as on
            // a machine that does not own the seat.
            zdo.Set("bf_maxim_yaw", 90f);
            zdo.Set("bf_maxim_pitch", 0f);
            zdo.Set("bf_maxim_firing", true);
            w.Run(1f);
            Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, gun.m_swivel.localRotation), 1);
            // Of the 15 shot sounds, 5 are the earlier local ones and 10 come from one second of
            // shown firing at 600 a minute.
            Assert.Equal(15, gun.m_voices.Sum(v => v.Played.Count));
            // Shown firing does no damage and spends no rounds, so the troll in its path is not
            // hit and the count stays 245.
            Assert.Empty(troll.m_hits);
            Assert.Equal(245, zdo.GetInt(Feed.RoundsKey));
        }

        [Fact]
        public void J15_Righting()
        {
            using var w = new World();
            Gun gun = w.Place();
            // While the cart holds the gun, a 60-degree tilt is left alone.
            gun.GetComponent<Vagon>().Interact(w.Me, false, false);
            gun.transform.rotation = Quaternion.Euler(0f, 0f, 60f);
            w.Run(2f);
            Assert.Equal(60f, Vector3.Angle(gun.transform.up, Vector3.up), 1);
            gun.GetComponent<Vagon>().Interact(w.Me, false, false);
            w.Run(1.5f);
            // 1.5 s after release it has not begun to right itself.
            Assert.Equal(60f, Vector3.Angle(gun.transform.up, Vector3.up), 1);
            // It turns at 120 degrees a second until it is under the 50 of a tipped gun.
            w.Run(0.6f);
            // Turning at 120 degrees a second, it stops on the first step below 50, so 60 ends
            // near 48 rather than upright.
            Assert.Equal(48f, Vector3.Angle(gun.transform.up, Vector3.up), 1);
            // Righting also sets it at a height of 0.05.
            Assert.Equal(0.05f, gun.transform.position.y, 3);
        }

        [Fact]
        public void J16_GiveBelts()
        {
            using var w = new World();
            // The give-belts RPC adds the count in its argument to the receiving player and
            // reports it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Ammo.GiveRpc, 3);
            Assert.Equal(3, w.Me.GetInventory().CountItems("Maxim belt"));
            Assert.Contains("3 Maxim belts", w.Me.m_messages);
            // 31 × 50 wood is added to fill the inventory.
            w.Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 31 * 50);
            // With no room, none of the 8 belts are given rather than some; the count stays 3.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Ammo.GiveRpc, 8);
            Assert.Equal(3, w.Me.GetInventory().CountItems("Maxim belt"));
            Assert.Contains("No room for the Maxim belts", w.Me.m_messages);
        }

        [Fact]
        public void J17_Unload()
        {
            using var w = new World();
            // gun and belt are held from before the unload so their destruction can be checked
            // afterwards.
            GameObject gun = ZNetScene.instance.m_namedPrefabs[Pieces.Prefab.GetStableHashCode()], belt = Ammo.Item;
            Mesh mesh = gun.GetComponentInChildren<MeshFilter>(true).sharedMesh;
            w.Me.m_buildPieces = World.Hammer;
            w.Me.m_selectedPiece = World.Hammer.m_pieces.IndexOf(gun);
            // The placement ghost is set up for the gun so that the unload must swap it.
            w.Me.SetupPlacementGhost();
            Assert.Equal(Pieces.Prefab, w.Me.m_placementGhost.name);

            // Destroying the plugin's object unloads the mod; one frame lets the destroy run.
            Object.Destroy(w.Plugin.gameObject);
            w.Run(0.02f);
            Assert.DoesNotContain(gun, World.Hammer.m_pieces);
            // The ghost moves to another hammer piece, here the smelter.
            Assert.Equal("smelter", w.Me.m_placementGhost.name);
            // Comparing to null with Unity's equality is true for destroyed objects, so the gun
            // and belt prefabs are gone.
            Assert.True(gun == null && belt == null && Ammo.Item == null);
            Assert.DoesNotContain(belt, ObjectDB.instance.m_items);
            Assert.Empty(ObjectDB.instance.m_recipes);
            // The RPC, the recipe and every Harmony patch of the plugin are removed too.
            Assert.False(ZRoutedRpc.instance.m_functions.ContainsKey(Ammo.GiveRpc.GetStableHashCode()));
            Assert.DoesNotContain(MaximPlugin.Guid, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));

            // Ensure rebuilds the pieces from the scene prefabs.
            Assert.True(Pieces.Ensure(ZNetScene.instance.m_prefabs));
            Assert.NotNull(Ammo.Item);
            // The rebuilt gun gets a new mesh rather than the one from before the unload.
            Assert.NotSame(mesh, Pieces.All.First().GetComponentInChildren<MeshFilter>(true).sharedMesh);
        }

        [Fact]
        public void J18_AssetFiles()
        {
            using var w = new World(wake: false);
            Belvodex.Hot.HotHost host = MaximPlugin.Host;
            string folder = Path.GetDirectoryName(typeof(MaximPlugin).Assembly.Location);
            // A file placed straight beside the dll is found for a models/ path.
            File.WriteAllText(Path.Combine(folder, "flat.obj"), "");
            Assert.Equal(Path.Combine(folder, "flat.obj"), host.AssetPath("models/flat.obj"));
            File.Delete(Path.Combine(folder, "flat.obj"));
            // A missing asset throws with a message naming the mod, its version and the path.
            var missing = Assert.Throws<FileNotFoundException>(() => host.ReadAsset("sounds/none.wav"));
            Assert.Equal("Maxim Gun 1.0.0 has no sounds/none.wav next to its dll, install the whole mod folder", missing.Message);
            // Listing a folder gives its paths sorted; an unknown folder gives an empty list.
            Assert.Equal(new[] { "icons/maxim.png", "icons/maxim_belt.png" }.OrderBy(p => p), host.Assets("icons"));
            Assert.Empty(host.Assets("nothing"));

            Models.Model belt = Models.Load("maxim_belt");
            Assert.Equal(new Vector3(0f, 0.06f, 0f), belt.mesh.bounds.center);
            Assert.Equal(new Vector3(0.1f, 0.12f, 0.25f), belt.mesh.bounds.size);
            Assert.Equal(new[] { "paint" }, belt.slots);
            // 36 triangle indices are 12 triangles, the 6 two-triangle faces of a box.
            Assert.Equal(36, belt.mesh.GetTriangles(0).Length);
            Assert.Equal(new Vector3(0.4f, 0.2f, 1.2f), Models.Load("maxim").boxes.Single().size);
            Assert.Equal(1, Models.Icon("maxim").texture.width);
            AudioClip shot = Sounds.Load("shot");
            // The shot sound is 1103 mono samples at 22050 Hz, about 0.05 s.
            Assert.Equal((1103, 1, 22050), (shot.samples, shot.channels, shot.frequency));
        }

        [Fact]
        public void J19_Settings()
        {
            // Settings across both sections: infinite ammo, 1200 rounds a minute, 40 damage and a
            // gun cost of Wood:3.
            using var w = new World("[Gun]\nInfiniteAmmo = true\nRoundsPerMinute = 1200\nDamage = 40\n[Cost]\nGunCost = Wood:3\n");
            Assert.Equal(new[] { ("Wood", 3) }, World.Hammer.m_pieces.Single(p => p.name == Pieces.Prefab).GetComponent<Piece>().m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            Gun gun = w.Place();
            Character troll = World.Person<Character>("Troll", Character.Faction.ForestMonsters, new Vector3(0f, 1.1f, 10f), 3f);
            w.Man(gun, troll.transform.position);
            w.Fire(0.5f);
            w.Run(0.1f);
            // 1200 a minute is 20 a second, so 0.5 s fires 10 rounds of 40 pierce each.
            Assert.Equal(10, troll.m_hits.Count);
            Assert.All(troll.m_hits, h => Assert.Equal(40f, h.m_damage.m_pierce));
            // With infinite ammo the stored count stays 0 and the HUD shows Infinite rounds.
            Assert.Equal(0, World.Zdo(gun).GetInt(Feed.RoundsKey));
            Assert.Equal("Infinite rounds", World.HudPart<TMP_Text>("rounds").text);
            // Values read from the config are kept in the file.
            Assert.Contains("InfiniteAmmo = true", File.ReadAllText(w.ConfigFile));
        }

        [Fact]
        public void J20_BeltsRenewed()
        {
            using var w = new World();
            w.Me.GetInventory().AddItem(Ammo.Item, 2);
            // Unloading and ensuring again replaces the belt prefab while a stack of belts stays
            // in the inventory.
            Pieces.Unload();
            Assert.True(Pieces.Ensure(ZNetScene.instance.m_prefabs));
            ItemDrop.ItemData stack = w.Me.GetInventory().GetAllItems().Single();
            // The stack is pointed at the new prefab and its shared data, and the log counts the
            // one stack renewed.
            Assert.Same(Ammo.Item.GetComponent<ItemDrop>().m_itemData.m_shared, stack.m_shared);
            Assert.Same(Ammo.Item, stack.m_dropPrefab);
            Assert.Contains("[Info:Maxim Gun] maxim belts in the inventory renewed: 1 stacks", World.Log);
        }
    }
}
