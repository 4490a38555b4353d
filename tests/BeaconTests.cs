/*
 * Beacons: spawns refused inside beacon and trophy rings (the game's spawn paths called as
 * it calls them), trophy ring markers with lift and posts drawn by frames in build mode, SeneaL's
 * build panel price and Norse Sense's overlay and spawner markers. Beacons sit at the origin.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BuildBeacon;
using HarmonyLib;
using NorseSense;
using SeneaLUI.Hud;
using UnityEngine;
using Xunit;

namespace SecondServer.Tests
{
    public class BeaconTests : HostTest
    {
        /// <summary>
        /// Harmony's AccessTools looks this method up by name, so spawn checks go through the same
        /// IsSpawnPointGood the game's spawning calls rather than a copy of its rules.
        /// </summary>
        private static readonly MethodInfo IsGood = AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood");
        /// <summary>
        /// Config section shared by every beacon setting that Set and Host.Entry touch below.
        /// </summary>
        private const string B = "Beacons";

        /// <summary>
        /// With beacons at the origin and y left at 0, X(d) lies exactly d metres from the beacon,
        /// so X(r - 1) is one metre inside a ring of radius r.
        /// </summary>
        private static Vector3 X(float x, float y = 0) => new Vector3(x, y, 0);

        private BeaconController Beacon() => Make<BeaconController>();

        /// <summary>
        /// Places the new component on the x axis, so its distance from the beacon is simply x.
        /// </summary>
        private T At<T>(float x) where T : Component
        {
            var c = Make<T>();
            c.transform.position = X(x);
            return c;
        }

        /// <summary>
        /// Only the hostile prefab carries MonsterAI; the passive one is expected to spawn even
        /// inside a ring.
        /// </summary>
        private GameObject Prefab(bool hostile) => hostile ? Make("Greydwarf", typeof(MonsterAI)) : Make("Deer");

        /// <summary>
        /// The default inBase of false makes a spawn that rings may refuse; true marks one allowed
        /// inside player bases.
        /// </summary>
        private static SpawnSystem.SpawnData Data(GameObject prefab, bool inBase = false) => new() { m_prefab = prefab, m_insidePlayerBase = inBase };

        /// <summary>
        /// Each call runs the check on a freshly made SpawnSystem, so no spawn-system state carries
        /// over between checks.
        /// </summary>
        private bool Good(SpawnSystem.SpawnData spawn, Vector3 p) => (bool)IsGood.Invoke(Make<SpawnSystem>(), [spawn, p]);

        private bool Good(Vector3 p) => Good(Data(Prefab(true)), p);

        /// <summary>
        /// Read live on every use, so a ring computed after a Set sees the new value; a trophy
        /// piece's ring radius is beacon.Radius times this, as the asserts below use it.
        /// </summary>
        private static float Modifier => (float)Host.Entry(B, "Trophy piece radius modifier").BoxedValue;

        /// <summary>
        /// Puts the local player in build mode with a selected piece and a placement ghost at the
        /// given point; the build panel price and the ring markers below change when the ghost or
        /// build mode does.
        /// </summary>
        private Player Builder(Vector3 ghost)
        {
            var p = Player.m_localPlayer = Make<Player>();
            p.m_buildMode = true;
            p.m_selectedPiece = Make<Piece>();
            p.m_placementGhost = Make("ghost");
            p.m_placementGhost.transform.position = ghost;
            return p;
        }

        [Fact]
        public void HostileSpawnInsideABeaconRingIsRefused()
        {
            float r = Beacon().Radius;
            // One metre inside the ring refuses a hostile spawn, lets a passive one through at the
            // same point, and allows a hostile one a metre outside.
            Assert.False(Good(X(r - 1)));
            Assert.True(Good(Data(Prefab(false)), X(r - 1)));
            Assert.True(Good(X(r + 1)));
        }

        [Fact]
        public void SpawnRulesEdgeScaleRaidsBasesInvalidBeaconsAndOff()
        {
            var beacon = Beacon();
            float r = beacon.Radius;
            // A point exactly on the radius is refused, so the edge counts as inside.
            Assert.False(Good(X(r)));
            // Spawn data flagged for player bases may still appear inside a ring.
            Assert.True(Good(Data(Prefab(true), true), X(1)));
            var raid = Data(Prefab(true), true);
            // Make replaces the global RandEventSystem, so the old one is put back when the test
            // ends.
            var old = RandEventSystem.instance;
            Later(() => RandEventSystem.instance = old);
            // Once the same spawn data is listed as a raid spawn, it is refused inside the ring
            // despite its in-base flag, until "Block raid spawns" is switched off.
            Make<RandEventSystem>().m_raidSpawns = [raid];
            Assert.False(Good(raid, X(1)));
            Set(B, "Block raid spawns", false);
            Assert.True(Good(raid, X(1)));
            // A scale of 0.5 halves the spawn-free ring: with r = 20, a point at 10 is refused and
            // one at 10.1 is allowed.
            Set(B, "Spawn-free radius scale", 0.5f);
            Assert.False(Good(X(r / 2)));
            Assert.True(Good(X(r / 2 + 0.1f)));
            Set(B, "No monsters inside beacons", false);
            Assert.True(Good(X(1)));
            Set(B, "No monsters inside beacons", true);
            // A deactivated beacon gives no ring, with all switches on.
            beacon.gameObject.SetActive(false);
            Assert.True(Good(X(1)));
        }

        [Fact]
        public void SpawnersAndSpawnAreasInsideRingsSpawnNoMonsters()
        {
            Beacon();
            var wolf = Prefab(true);
            // UpdateSpawner leaves its creature in m_spawned, so reading that field shows whether
            // anything was made.
            var spawned = AccessTools.FieldRefAccess<CreatureSpawner, GameObject>("m_spawned");
            var update = AccessTools.Method(typeof(CreatureSpawner), "UpdateSpawner");
            var spawner = At<CreatureSpawner>(5);
            // Both spawners stand 5 m from the beacon, inside its ring; only the second may spawn
            // in a player base.
            var based = At<CreatureSpawner>(5);
            spawner.m_creaturePrefab = based.m_creaturePrefab = wolf;
            based.m_spawnInPlayerBase = true;
            update.Invoke(spawner, null);
            update.Invoke(based, null);
            // The second spawner's wolf is real, so it is destroyed when the test ends.
            Later(() => Object.Destroy(spawned(based)));
            Assert.Null(spawned(spawner));
            Assert.NotNull(spawned(based));
            // A spawn area at the origin with radius 1 lies wholly inside the ring, so a hostile
            // prefab finds no point while a passive one does.
            var area = Make<SpawnArea>();
            area.m_spawnRadius = 1;
            var find = AccessTools.Method(typeof(SpawnArea), "FindSpawnPoint");
            Assert.False((bool)find.Invoke(area, [wolf, null]));
            Assert.True((bool)find.Invoke(area, [Prefab(false), null]));
        }

        [Fact]
        public void LinkedTrophyPieceRingGivesItsBeaconAndBlocksSpawns()
        {
            var beacon = Beacon();
            At<BossHolder>(15);
            // After this frame the trophy piece at 15 m is expected to be linked to the beacon.
            Host.Frames(1, 1.1f);
            // The point sits 0.1 m inside the piece's ring; e.g. with a radius of 20 and modifier
            // 0.5 it is at 24.9, past the beacon's own 20 m, so only the piece ring covers it.
            var p = X(15 + beacon.Radius * Modifier - 0.1f);
            Assert.True(p.x > beacon.Radius);
            Assert.Contains(beacon, BeaconRegistry.InRange(p));
            Assert.False(Good(p));
        }

        [Fact]
        public void UnlinkedInvalidScaledAndSwitchedOffPiecesGiveNoRing()
        {
            var beacon = Beacon();
            At<BossHolder>(15);
            // One rack is switched off after linking and another stands 100 m out; neither should
            // leave a ring.
            var gone = At<MobRack>(-15);
            At<MobRack>(100);
            Host.Frames(1, 1.1f);
            gone.gameObject.SetActive(false);
            Host.Frames(1, 1.1f);
            float ring = beacon.Radius * Modifier - 0.1f;
            Assert.Empty(BeaconRegistry.InRange(X(100)));
            Assert.True(Good(X(100)));
            Assert.Empty(BeaconRegistry.InRange(X(-15 - ring)));
            Assert.True(Good(X(-15 - ring)));
            Set(B, "Spawn-free radius scale", 0.5f);
            // At spawn scale 0.5 the linked piece's ring halves too: its old edge is allowed, half
            // that distance is refused.
            Assert.True(Good(X(15 + ring)));
            Assert.False(Good(X(15 + ring / 2)));
            // With pieces no longer owning a radius, a frame later the linked piece gives no
            // registry hit and no refusal at all.
            Set(B, "Trophy pieces own radius", false);
            Host.Frames(1, 1.1f);
            Assert.Empty(BeaconRegistry.InRange(X(15 + ring)));
            Assert.True(Good(X(15 + ring / 2)));
        }

        [Fact]
        public void PieceRingMarkersFloatWithPostsWhileTheBeaconRingShows()
        {
            // Dashes should float at this height, each with two posts down to the ground.
            Set(B, "Ring height", 3f);
            var beacon = Beacon();
            var piece = At<MobRack>(10);
            var player = Builder(X(0));
            Host.Frames(4, 1.1f);
            // Marker child that the beacon code adds to the piece; its radius is expected to equal
            // beacon.Radius times the modifier.
            var marker = piece.transform.Find("2ndServer_PieceRing").GetComponent<CircleProjector>();
            Assert.True(marker.gameObject.activeSelf);
            Assert.Equal(beacon.Radius * Modifier, marker.m_radius, 3);
            var segments = AccessTools.FieldRefAccess<CircleProjector, List<GameObject>>("m_segments");
            // Copied into a list so the beacon's own ring dashes can be checked alongside the
            // piece ring's.
            var dashes = new List<GameObject>(segments(marker));
            dashes.AddRange(segments(beacon.m_areaMarker));
            Assert.NotEmpty(segments(marker));
            LineRenderer Post(GameObject dash, string side) => dash.transform.Find("2ndServer_Post" + side).GetComponent<LineRenderer>();
            foreach (var dash in dashes)
            {
                var at = dash.transform.position;
                Assert.Equal(3f, at.y, 4);
                foreach (var side in new[] { "", "_In" })
                {
                    Assert.True(Post(dash, side).enabled);
                    // Each post runs from the ground point under its dash up to the dash itself.
                    Assert.True(Post(dash, side).GetPosition(0) == new Vector3(at.x, 0, at.z));
                    Assert.True(Post(dash, side).GetPosition(1) == at);
                }
            }
            // A height of 0 switches posts off, and so does "Ring posts" off with the height back
            // at 3.
            Set(B, "Ring height", 0f);
            Host.Frames(1);
            Assert.All(dashes, d => Assert.False(Post(d, "").enabled || Post(d, "_In").enabled));
            Set(B, "Ring height", 3f);
            Host.Frames(1);
            Set(B, "Ring posts", false);
            Host.Frames(1);
            Assert.All(dashes, d => Assert.False(Post(d, "").enabled || Post(d, "_In").enabled));
            // Without owned piece radii the piece marker hides while the beacon's own marker stays
            // shown.
            Set(B, "Trophy pieces own radius", false);
            Host.Frames(2, 1.1f);
            Assert.True(beacon.m_areaMarker.gameObject.activeSelf);
            Assert.False(marker.gameObject.activeSelf);
            Set(B, "Trophy pieces own radius", true);
            Host.Frames(2, 1.1f);
            Assert.True(marker.gameObject.activeSelf);
            // Leaving build mode hides the piece marker within two frames.
            player.m_buildMode = false;
            Host.Frames(2);
            Assert.False(marker.gameObject.activeSelf);
        }

        [Fact]
        public void BuildPanelShowsTheDiscountedPriceInsideARing()
        {
            // The ghost at 5 m is inside the ring.
            Beacon();
            var player = Builder(X(5));
            var old = Hud.instance;
            // Make<Hud> below replaces the global Hud, so the old one is restored afterwards.
            Later(() => Hud.instance = old);
            var hovered = Make<Piece>();
            var wood = Make<ItemDrop>();
            wood.m_itemData.m_shared.m_name = "Wood";
            Piece.Requirement[] reqs = [new() { m_resItem = wood, m_amount = 5 }];
            player.m_selectedPiece.m_resources = hovered.m_resources = reqs;
            Host.Frames(1);
            // Inside the ring 5 wood is shown as 3; moving the ghost to 100 m shows the full 5.
            Assert.Equal("Wood x3", BuildInfoView.Text);
            player.m_placementGhost.transform.position = X(100);
            Host.Frames(1);
            Assert.Equal("Wood x5", BuildInfoView.Text);
            // With a hovered piece on a fresh Hud, the panel still shows the discounted 3 once the
            // ghost is back inside.
            AccessTools.FieldRefAccess<Hud, Piece>("m_hoveredPiece")(Make<Hud>()) = hovered;
            player.m_placementGhost.transform.position = X(5);
            Host.Frames(1);
            Assert.Equal("Wood x3", BuildInfoView.Text);
            // The requirement arrays and amounts are left as they were, so the discount changes
            // only the shown text.
            Assert.Same(reqs, player.m_selectedPiece.m_resources);
            Assert.Same(reqs, hovered.m_resources);
            Assert.Equal(5, reqs[0].m_amount);
        }

        [Fact]
        public void NorseOverlayShowsGroundInsideRingsAsProtected()
        {
            Beacon();
            Assert.Equal(SpawnClass.Protected, SpawnRules.Classify(X(5)));
            // Ground below height 0 still counts as protected inside a ring, while the same height
            // at 100 m counts as water.
            Assert.Equal(SpawnClass.Protected, SpawnRules.Classify(X(5, -1)));
            Assert.Equal(SpawnClass.Exposed, SpawnRules.Classify(X(100)));
            Assert.Equal(SpawnClass.Water, SpawnRules.Classify(X(100, -1)));
            Set(B, "Block raid spawns", false);
            // With raid blocking off, ground inside a ring is expected as raid-only rather than
            // protected.
            Assert.Equal(SpawnClass.RaidOnly, SpawnRules.Classify(X(5)));
        }

        [Fact]
        public void NorseMarkersOfHostileSpawnersInsideRingsAreBlocked()
        {
            Beacon();
            CreatureSpawner Spawner(float x, bool hostile, bool inBase = false)
            {
                var s = At<CreatureSpawner>(x);
                s.m_creaturePrefab = Prefab(hostile);
                s.m_spawnInPlayerBase = inBase;
                return s;
            }
            var blocked = Spawner(5, true);
            var outside = Spawner(50, true);
            var deer = Spawner(5, false);
            var based = Spawner(5, true, true);
            // The view is taken from the loaded NorseSense plugin's own object, and refreshed
            // around the origin so all four spawners are covered.
            var view = Chainloader.PluginInfos["NorseSense"].Instance.GetComponent<SpawnView>();
            view.RefreshSpawners(Vector3.zero);
            var markers = AccessTools.FieldRefAccess<SpawnView, Dictionary<CreatureSpawner, LineRenderer>>("_spawnerMarkers")(view);
            // Only the hostile spawner inside the ring is drawn blocked; the one at 50 m stays
            // hostile, the passive one passive, and the in-base one hostile although it stands
            // inside.
            Assert.Equal(SpawnView.SpawnerBlockedColor, markers[blocked].startColor);
            Assert.Equal(SpawnView.SpawnerBlockedColor, markers[blocked].endColor);
            Assert.Equal(SpawnView.SpawnerHostileColor, markers[outside].startColor);
            Assert.Equal(SpawnView.SpawnerPassiveColor, markers[deer].startColor);
            Assert.Equal(SpawnView.SpawnerHostileColor, markers[based].endColor);
        }
    }
}
