/*
 * Stands in for BuildBeacon, an outside plug-in that can't be had here: a small working
 * replacement with its plug-in class, the beacons (BeaconController: a range levelled by the
 * trophy pieces linked to it and a dashed ring shown in build mode), the registry of live beacons
 * with InRange, the trophy pieces (BossHolder, MobRack) that link to the beacon around them when
 * placed, and RequirementSwap, which swaps a piece's requirements for the discounted ones inside
 * a beacon's ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace BuildBeacon
{
    [BepInPlugin("xaivous.buildbeacon", "BuildBeacon", "1.0.0")]
    public class BeaconPlugin : BaseUnityPlugin
    {
    }

    public class BeaconController : MonoBehaviour
    {
        private const float BaseRadius = 20f, RadiusPerLevel = 5f;

        public CircleProjector m_areaMarker;

        public bool IsValid => this != null && gameObject.activeInHierarchy;
        // each valid trophy piece linked to this beacon adds a level
        public float Radius => BaseRadius + RadiusPerLevel * (Level(BossHolder.All) + Level(MobRack.All));

        private int Level<T>(List<T> pieces) where T : TrophyPiece<T>
        {
            var level = 0;
            foreach (var piece in pieces)
                if (piece.IsValid && piece.LinkedBeacon == this) level++;
            return level;
        }

        private void Awake()
        {
            BeaconRegistry.All.Add(this);
            // the ring's dash: an inactive template that the projector copies
            var dash = new GameObject("BeaconDash");
            dash.SetActive(false);
            dash.transform.SetParent(transform, false);
            var mesh = dash.AddComponent<MeshRenderer>();
            mesh.sharedMaterial = new Material((Shader)null);
            mesh.localBounds = new Bounds(Vector3.zero, new Vector3(0.5f, 0.1f, 0.2f));
            var ring = new GameObject("BeaconRing");
            ring.SetActive(false);
            ring.transform.SetParent(transform, false);
            m_areaMarker = ring.AddComponent<CircleProjector>();
            m_areaMarker.m_prefab = dash;
        }

        private void Update()
        {
            var show = Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode();
            if (m_areaMarker.gameObject.activeSelf != show) m_areaMarker.gameObject.SetActive(show);
            m_areaMarker.m_radius = Radius;
        }
    }

    public static class BeaconRegistry
    {
        private static readonly List<BeaconController> _all = new();

        public static List<BeaconController> All
        {
            get { _all.RemoveAll(b => b == null); return _all; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<BeaconController> InRange(Vector3 pos) => Holding(pos);

        // the beacons' own rings, without what others add to InRange
        internal static List<BeaconController> Holding(Vector3 pos)
        {
            var found = new List<BeaconController>();
            foreach (var beacon in All)
            {
                var radius = beacon.Radius;
                if (beacon.IsValid && (beacon.transform.position - pos).sqrMagnitude <= radius * radius) found.Add(beacon);
            }
            return found;
        }
    }

    // A trophy piece links at its start to the beacon whose ring holds it and raises its level.
    public abstract class TrophyPiece<T> : MonoBehaviour where T : TrophyPiece<T>
    {
        private static readonly List<T> _all = new();

        public static List<T> All
        {
            get { _all.RemoveAll(p => p == null); return _all; }
        }

        public bool IsValid => this != null && gameObject.activeInHierarchy;
        public BeaconController LinkedBeacon { get; private set; }

        protected void Awake() => _all.Add((T)this);

        protected void Start()
        {
            var beacons = BeaconRegistry.Holding(transform.position);
            LinkedBeacon = beacons.Count > 0 ? beacons[0] : null;
        }
    }

    public class BossHolder : TrophyPiece<BossHolder>
    {
    }

    public class MobRack : TrophyPiece<MobRack>
    {
    }
}

namespace BuildBeacon.Patches
{
    public static class RequirementSwap
    {
        private static readonly Dictionary<Piece, Piece.Requirement[]> _originals = new();

        // Inside a beacon's ring each amount is halved, rounded up.
        public static void Begin(Piece piece, Vector3 pos)
        {
            if (_originals.ContainsKey(piece) || !BeaconRegistry.InRange(pos).Any()) return;
            _originals[piece] = piece.m_resources;
            piece.m_resources = Array.ConvertAll(piece.m_resources,
                r => new Piece.Requirement { m_resItem = r.m_resItem, m_amount = (r.m_amount + 1) / 2 });
        }

        public static void End(Piece piece)
        {
            if (_originals.Remove(piece, out var original)) piece.m_resources = original;
        }

        public static Vector3 GhostPos(Player player)
        {
            var ghost = player.m_placementGhost;
            return ghost != null ? ghost.transform.position : player.transform.position;
        }
    }
}
