/*
 * Checks the rules under the jobs: who may take the seat, when a belt may be fed, how shared heat
 * cools, how aim is clamped and wrapped, which targets a round hits, what it breaks, how cost
 * strings are parsed and what loose parts offer. Each test starts its own World and sets the state
 * it needs straight on the gun's ZDO or the player. It advances time with Run or Fire, then
 * compares counts, messages and stored values with figures worked from 600 rounds a minute, 15
 * damage and 250-round belts.
 */
using System.Linq;
using Belvodex.Maxim;
using UnityEngine;
using Xunit;
using Faction = Character.Faction;

namespace Maxim.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void SeatIsRefusedOnlyWhileAnotherLivePlayerHoldsIt()
        {
            using var w = new World();
            Gun gun = w.Place();
            Grips grips = gun.GetComponentInChildren<Grips>();
            Player other = World.Person<Player>("Other", Faction.Players, new Vector3(5f, 0f, 0f));
            other.m_playerID = 8;
            // The seat is stored as taken by player 8, who is alive nearby, so the test player, 7,
            // is refused.
            World.Zdo(gun).Set(Gun.UserKey, 8L);
            grips.Interact(w.Me, false, false);
            Assert.Equal(new[] { "$msg_inuse" }, w.Me.m_messages);
            Assert.Null(w.Me.GetDoodadController());

            // Once player 8 is gone, the stored user no longer blocks the seat.
            Object.Destroy(other.gameObject);
            w.Run(0.02f);
            grips.Interact(w.Me, false, false);
            Assert.Same(gun, w.Me.GetDoodadController());

            // The same player, back after dropping out without standing up.
            w.Me.StopDoodadControl();
            // A stored user equal to the player's own ID never blocks.
            World.Zdo(gun).Set(Gun.UserKey, 7L);
            grips.Interact(w.Me, false, false);
            Assert.Same(gun, w.Me.GetDoodadController());
        }

        [Fact]
        public void FeedNeedsABeltAndRoomAndOnlyTheOwnerAddsTheRounds()
        {
            using var w = new World();
            Gun gun = w.Place();
            Slot slot = gun.GetComponentInChildren<Slot>();
            ZDO zdo = World.Zdo(gun);
            slot.Interact(w.Me, false, false);
            // With no belt, the slot says so and no loading show starts.
            Assert.Equal(new[] { "You have no Maxim belt" }, w.Me.m_messages);
            Assert.False(gun.Loading);

            w.Me.GetInventory().AddItem(Ammo.Item, 3);
            zdo.Set(Feed.RoundsKey, 800);
            // 800 + 250 would pass the 1000 limit, so the load is refused and the belt kept.
            slot.Interact(w.Me, false, false);
            Assert.Equal("The gun holds 1000 rounds", w.Me.m_messages.Last());
            Assert.Equal((3, 800), (w.Me.GetInventory().CountItems("Maxim belt"), gun.Rounds));
            zdo.Set(Feed.RoundsKey, 750);
            // 750 + 250 = 1000 is allowed exactly at the limit.
            slot.Interact(w.Me, false, false);
            Assert.Equal((2, 1000), (w.Me.GetInventory().CountItems("Maxim belt"), gun.Rounds));

            // The wait lets the loading show end before the next feed.
            w.Run(2f);
            zdo.Set(Feed.RoundsKey, 0);
            // When another peer owns the ZDO, the belt is spent here but the rounds are not added
            // here: count 1, rounds 0.
            zdo.SetOwner(99L);
            slot.Interact(w.Me, false, false);
            Assert.Equal((1, 0), (w.Me.GetInventory().CountItems("Maxim belt"), gun.Rounds));
        }

        [Fact]
        public void BeltLoadedWhileSeatedAddsToWhatIsLeft()
        {
            using var w = new World();
            Gun gun = w.Loaded();
            w.Me.GetInventory().AddItem(Ammo.Item, 1);
            w.Man(gun, Vector3.forward * 20f);
            w.Fire(0.5f);
            gun.GetComponentInChildren<Slot>().Interact(w.Me, false, false);
            w.Run(2f);
            // 250 − 5 fired in 0.5 s + 250 from the belt = 495.
            Assert.Equal(495, gun.Rounds);
        }

        [Fact]
        public void SharedHeatCoolsAt25ASecondAfterThreeSeconds()
        {
            using var w = new World();
            Gun gun = w.Place();
            // Time is run past 30 s so that every timestamp below is positive.
            w.Run(40f);
            ZDO zdo = World.Zdo(gun);
            zdo.Set("bf_maxim_heat", 500f);
            // Nothing cools in the first 3 s; after that heat falls 25 a second and stops at 0. 10
            // s ago: 500 − 7 × 25 = 325. 30 s ago: 500 − 27 × 25 is below 0, so 0.
            foreach ((float ago, float heat) in new[] { (2f, 500f), (10f, 325f), (30f, 0f) })
            {
                zdo.Set("bf_maxim_heat_time", (long)((Time.time - ago) * 1000f));
                Assert.Equal(heat, gun.Heat, 0);
            }
        }

        [Fact]
        public void AimHoldsThePitchAndTakesTheShortWayRound()
        {
            using var w = new World();
            Gun gun = w.Place();
            ZDO zdo = World.Zdo(gun);
            // Looking about 84 degrees up is held at the top pitch of 20; looking as far down is
            // held at −15.
            w.Man(gun, gun.m_muzzle.position + new Vector3(0f, 10f, 1f));
            w.Run(1f);
            Assert.Equal(20f, zdo.GetFloat("bf_maxim_pitch"), 2);
            w.Me.SetLookDir(new Vector3(0f, -10f, 1f));
            w.Run(1f);
            Assert.Equal(-15f, zdo.GetFloat("bf_maxim_pitch"), 2);
            w.Me.SetLookDir(new Vector3(0.17f, 0f, -1f));
            w.Run(1f);
            // From a yaw near 170 to one near −170, the swivel crosses 180 rather than turning 340
            // degrees back. After 0.1 s the yaw is already between −180 and −170.
            w.Me.SetLookDir(new Vector3(-0.17f, 0f, -1f));
            w.Run(0.1f);
            Assert.InRange(zdo.GetFloat("bf_maxim_yaw"), -180f, -170f);
            w.Run(1f);
            // Settled, the yaw is atan2(−0.17, −1), about −170.4 degrees.
            Assert.Equal(Mathf.Atan2(-0.17f, -1f) * Mathf.Rad2Deg, zdo.GetFloat("bf_maxim_yaw"), 2);
        }

        [Theory]
        [InlineData(Faction.ForestMonsters, false, false, false, true)]
        [InlineData(Faction.Dverger, false, false, false, false)]
        [InlineData(Faction.Dverger, true, false, false, true)]
        [InlineData(Faction.Players, false, false, false, false)]
        [InlineData(Faction.Players, false, true, false, true)]
        [InlineData(Faction.ForestMonsters, false, false, true, false)]
        public void RoundsHitEnemiesAggravatableOnesAndPlayersInPvpButNotTheDead(Faction faction, bool aggravatable, bool pvp, bool dead, bool hit)
        {
            using var w = new World();
            Gun gun = w.Loaded();
            Character target = World.Person<Character>("Target", faction, new Vector3(0f, 1.1f, 10f), 3f);
            target.gameObject.AddComponent<BaseAI>().m_aggravatable = aggravatable;
            if (dead) target.m_health = 0f;
            // A round that does not hit passes on to the enemy behind.
            Character behind = World.Person<Character>("Behind", Faction.ForestMonsters, new Vector3(0f, 1.1f, 16f), 3f);
            w.Me.m_pvp = pvp;
            w.Man(gun, target.transform.position);
            w.Fire(0.3f);
            w.Run(0.1f);
            Assert.Equal(hit ? (3, 0) : (0, 3), (target.m_hits.Count, behind.m_hits.Count));
        }

        [Fact]
        public void RoundsBreakAnyTierAndNowAndThenDentBareGround()
        {
            using var w = new World();
            Gun gun = w.Loaded();
            var rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
            rock.transform.position = new Vector3(0f, 1.1f, 10f);
            rock.AddComponent<BoxCollider>().size = Vector3.one * 2f;
            Destructible destructible = rock.AddComponent<Destructible>();
            // Tool tier 4 does not stop a round: 3 rounds of 15 take 45 health.
            destructible.m_minToolTier = 4;
            destructible.m_health = 1000f;
            w.Man(gun, rock.transform.position);
            w.Fire(0.3f);
            w.Run(0.1f);
            Assert.Equal(1000f - 3 * 15f, destructible.m_health);

            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            ground.transform.position = new Vector3(0f, -1f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(100f, 2f, 100f);
            Heightmap heightmap = ground.AddComponent<Heightmap>();
            // Looking down at the ground for 4 s fires 40 rounds, of which only 3 to 12 dent the
            // heightmap, all at its surface height of 0.
            w.Me.SetLookDir(new Vector3(0f, -0.25f, 1f));
            w.Fire(4f);
            w.Run(0.1f);
            Assert.InRange(heightmap.m_modified.Count, 3, 12);
            Assert.All(heightmap.m_modified, p => Assert.Equal(0f, p.y, 3));
        }

        [Fact]
        public void CostsLeaveOutMalformedEntriesAndUnknownItems()
        {
            // Entries without an amount, with a negative or non-numeric amount, or without a name
            // are dropped. Gold is parsed but not found, so it is dropped with a warning, leaving
            // Bronze:1.
            using var w = new World("[Cost]\nBeltCost = Bronze:1, Gold:3,Iron,Wood:-1,:4,Stone:x\n");
            Assert.Equal(new[] { ("Bronze", 1) }, ObjectDB.instance.m_recipes.Single().m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            Assert.Contains("[Warning:Maxim Gun] the item Gold of the cost of the maxim belt was not found, it is left out", World.Log);
        }

        [Fact]
        public void PartsWithoutAGunOrCartOfferNothing()
        {
            using var w = new World();
            var loose = new GameObject("loose");
            Grips grips = loose.AddComponent<Grips>();
            Slot slot = loose.AddComponent<Slot>();
            Handle handle = loose.AddComponent<Handle>();
            // Grips and slot with no gun above them show nothing. The handle keeps its fixed text,
            // but all three refuse to act.
            Assert.Equal("", grips.GetHoverText() + slot.GetHoverText());
            Assert.Equal("Maxim gun\n[<color=yellow><b>E</b></color>] Pull", handle.GetHoverText());
            Assert.False(grips.Interact(w.Me, false, false) || slot.Interact(w.Me, false, false) || handle.Interact(w.Me, false, false));
        }
    }
}
