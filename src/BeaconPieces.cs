/*
 * Collects a ring for each linked trophy piece and serves the list to three users. A transpiler on
 * BeaconRegistry.InRange appends the ring owners to the beacons found for a position, BeaconSpawns
 * asks through Inside, and UpdateMarkers draws each ring as a clone of its beacon's
 * CircleProjector. Current caches the list and rebuilds it about once a second, so all three read
 * one snapshot. A missing reflection target nulls AddRingsMethod or AreaMarker, turning off the
 * discount or the drawing on its own.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SecondServer;

// Gives trophy pieces (Trophy Pillar, Trophy Mount, Trophy Column, Trophy Panel) linked
// to a BuildBeacon a ring of their own, sized as a share of their beacon's radius:
//   - material discount: BeaconRegistry.InRange also returns the beacon of any
//     trophy ring the position lies in, and BeaconCosts covers the build panel.
//   - monster spawn-block: BeaconSpawns also checks the trophy rings (Inside).
// Off: BeaconRegistry untouched, trophy pieces just raise their beacon's level.
internal static class BeaconPieces
{
    /// <summary>
    /// Refresh treats a null Enabled as off, so no rings exist before Bind runs; RadiusModifier is
    /// read only after that check.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> RadiusModifier;
    internal static ConfigEntry<float> RingHeight;
    internal static ConfigEntry<bool> RingPosts;

    // The trophy piece kinds: their All, IsValid and LinkedBeacon properties
    // (BuildBeacon.BossHolder / BuildBeacon.MobRack).
    private static readonly List<(PropertyInfo mounts, PropertyInfo valid, PropertyInfo linked)> Kinds = [];
    private static readonly List<string> PieceNames = [];
    /// <summary>
    /// Patched only when it returns IEnumerable of BeaconController; otherwise AddRingsMethod stays
    /// null and Apply does nothing.
    /// </summary>
    private static readonly MethodInfo InRange;
    private static readonly MethodInfo AddRingsMethod;
    private static readonly List<Ring> Rings = [];
    private static float _nextRefresh = float.MinValue;

    // The beacons and their dotted range ring (BeaconController.m_areaMarker).
    private static readonly PropertyInfo BeaconsAll;
    private static readonly FieldInfo AreaMarker;
    private static readonly AccessTools.FieldRef<CircleProjector, List<GameObject>> Segments =
        AccessTools.FieldRefAccess<CircleProjector, List<GameObject>>("m_segments");
    // Trophy piece -> its ring's marker: the beacon's CircleProjector cloned under
    // the piece, active only while the beacon's own ring is. Gone with the piece:
    // markers parent to it.
    private static readonly Dictionary<Component, CircleProjector> PieceMarkers = [];
    // Beacons' own rings and our markers: these get the lift and the posts.
    private static readonly HashSet<CircleProjector> Lifted = [];
    private static readonly HashSet<Component> Shown = [];
    private const string PostName = "2ndServer_Post";

    static BeaconPieces()
    {
        // Needs BeaconSpawns.Available because ring radii come from BeaconSpawns.BeaconRadius. A
        // holder kind enters Kinds only with all three properties resolved, so Refresh reads them
        // without null checks; a missing kind is logged and skipped.
        if (!BeaconSpawns.Available || !Chainloader.PluginInfos.TryGetValue("xaivous.buildbeacon", out var info))
            return;
        var buildBeacon = info.Instance.GetType().Assembly;
        foreach (var (holder, pieces) in new[] { ("BuildBeacon.BossHolder", "Trophy Pillar, Trophy Mount"),
            ("BuildBeacon.MobRack", "Trophy Column, Trophy Panel") })
        {
            var holderType = buildBeacon.GetType(holder);
            var mounts = holderType == null ? null : AccessTools.Property(holderType, "All");
            var valid = holderType == null ? null : AccessTools.Property(holderType, "IsValid");
            var linked = holderType == null ? null : AccessTools.Property(holderType, "LinkedBeacon");
            if (mounts == null || valid == null || linked == null)
            {
                Plugin.Log.LogWarning("Beacon pieces: BuildBeacon changed (" + holder + " not found); " + pieces + " get no ring");
                continue;
            }
            Kinds.Add((mounts, valid, linked));
            PieceNames.Add(pieces);
        }
        var registryType = buildBeacon.GetType("BuildBeacon.BeaconRegistry");
        var controllerType = buildBeacon.GetType("BuildBeacon.BeaconController");
        BeaconsAll = registryType == null ? null : AccessTools.Property(registryType, "All");
        AreaMarker = controllerType == null ? null : AccessTools.Field(controllerType, "m_areaMarker");
        // Clearing AreaMarker when only BeaconsAll is missing lets the single AreaMarker check in
        // UpdateMarkers and LiftPatch.Prepare guard both.
        if (BeaconsAll == null || AreaMarker == null || AreaMarker.FieldType != typeof(CircleProjector))
        {
            AreaMarker = null;
            Plugin.Log.LogWarning("Beacon pieces: BuildBeacon changed (BeaconController.m_areaMarker); no rings drawn for trophy pieces, beacon rings not lifted");
        }
        InRange = registryType == null ? null : AccessTools.Method(registryType, "InRange", [typeof(Vector3)]);
        // The type must be exactly IEnumerable<BeaconController>, because the transpiler hands the
        // returned value straight to AddRings<BeaconController>; a List or array return fails
        // here.
        if (InRange == null || controllerType == null || InRange.ReturnType != typeof(IEnumerable<>).MakeGenericType(controllerType))
        {
            Plugin.Log.LogWarning("Beacon pieces: BuildBeacon changed (BeaconRegistry.InRange); piece rings give no build discount");
            return;
        }
        AddRingsMethod = AccessTools.Method(typeof(BeaconPieces), nameof(AddRings)).MakeGenericMethod(controllerType);
    }

    /// <summary>
    /// Enabled and RadiusModifier go through Plugin.Synced, while RingHeight and RingPosts use
    /// cfg.Bind and only change drawing. At the default 0.5, a beacon of radius 40 gives rings of
    /// radius 20.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        Enabled = Plugin.Synced(cfg, "Beacons", "Trophy pieces own radius", true,
            "Trophy Pillars, Trophy Mounts, Trophy Columns and Trophy Panels linked to a beacon get a ring of their own: " +
            "building inside it costs what it would next to their beacon, and monsters don't spawn in it (as set by No monsters inside beacons). " +
            "Off: they only raise their beacon's level.");
        RadiusModifier = Plugin.Synced(cfg, "Beacons", "Trophy piece radius modifier", 0.5f,
            "A trophy piece's ring as a share of its beacon's radius (Build Beacon or Great Beacon, as levelled): " +
            "0.5 = half the beacon's ring, 1 = as wide, 2 = twice.",
        new AcceptableValueRange<float>(0.25f, 2f));
        RingHeight = cfg.Bind("Beacons", "Ring height", 2f, new ConfigDescription(
            "How high above the ground the dotted rings of beacons and trophy pieces float (m), so they show over grass and rocks. " +
            "0 = on the ground, as BuildBeacon draws them.",
            new AcceptableValueRange<float>(0f, 5f)));
        RingPosts = cfg.Bind("Beacons", "Ring posts", true,
            "Each raised dash of a beacon or trophy piece ring reaches down to the ground as a strip, " +
            "so the ring reads as a dashed fence. Off: the dashes float alone.");
    }

    internal static void Apply(Harmony harmony)
    {
        // A non-null AddRingsMethod implies InRange resolved with the expected return type. Inside
        // and the markers work without this patch; only the build discount depends on it.
        if (AddRingsMethod == null) return;
        try
        {
            harmony.Patch(InRange, transpiler: new HarmonyMethod(((Func<IEnumerable<CodeInstruction>, IEnumerable<CodeInstruction>>)InRangeTranspiler).Method));
            Plugin.Log.LogInfo("Beacon pieces: trophy pieces get their own ring (" + String.Join(", ", PieceNames) + ")");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Beacon pieces: could not patch BeaconRegistry.InRange (" + ex.Message + "); piece rings give no build discount");
        }
    }

    // end of BeaconRegistry.InRange(Vector3): pass the result through AddRings before returning it
    private static IEnumerable<CodeInstruction> InRangeTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // Before each ret the returned sequence is on the stack; pushing argument 0 and calling
        // AddRings(beacons, pos) leaves the extended sequence there instead. Argument 0 is the
        // Vector3 only if InRange is static.
        foreach (var code in instructions)
        {
            if (code.opcode == OpCodes.Ret)
            {
                // Labels and exception blocks move from the ret to the inserted load, so branches
                // that jumped to the ret now pass through AddRings first.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code).MoveBlocksFrom(code);
                yield return new CodeInstruction(OpCodes.Call, AddRingsMethod);
            }
            yield return code;
        }
    }

    /// <summary>
    /// Returns the given sequence unenumerated when no ring contains pos; otherwise copies it once
    /// and appends each containing ring's beacon not yet present. Example: [A] with pos in rings
    /// linked to A and B gives [A, B].
    /// </summary>
    private static IEnumerable<T> AddRings<T>(IEnumerable<T> beacons, Vector3 pos) where T : class
    {
        var rings = Current();
        if (rings.Count == 0) return beacons;
        List<T> extended = null;
        foreach (var ring in rings)
        {
            // Destroyed beacons and those not of type T are skipped; a ring of radius 15 holds
            // points with sqrMagnitude up to 225.
            if (ring.Beacon == null || !(ring.Beacon is T beacon) || (ring.Pos - pos).sqrMagnitude > ring.Radius * ring.Radius) continue;
            extended ??= new List<T>(beacons);
            if (!extended.Contains(beacon)) extended.Add(beacon);
        }
        return extended ?? beacons;
    }

    // BeaconSpawns: pos inside any trophy ring, its radius scaled by the caller's scale
    internal static bool Inside(Vector3 pos, float scale)
    {
        foreach (var ring in Current())
        {
            var radius = ring.Radius * scale;
            if (ring.Beacon != null && (ring.Pos - pos).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    // Rebuilt from the world once a second (placements and destroys, a radius
    // config change within a second).
    private static List<Ring> Current()
    {
        var now = Time.time;
        // The second test catches Time.time falling over a second below the last rebuild: rebuilt
        // at 100, schedule 101, clock back at 5 gives 5 < 99, so it rebuilds.
        if (now >= _nextRefresh || now < _nextRefresh - 2f) // also when the clock went back
        {
            _nextRefresh = now + 1f;
            Refresh();
        }
        return Rings;
    }

    private static void Refresh()
    {
        // Clearing first means switching Enabled off empties the rings at the next refresh,
        // removing discount, spawn block and markers together.
        Rings.Clear();
        if (Enabled == null || !Enabled.Value) return;
        var modifier = RadiusModifier.Value;
        // Positions are read at each refresh, so a moved or new piece changes its ring within
        // about a second.
        foreach (var (mounts, valid, linked) in Kinds)
        {
            if (mounts.GetValue(null) is not IEnumerable pieces) continue;
            foreach (var piece in pieces)
            {
                // The == null tests catch destroyed Unity objects that the type patterns still
                // match; invalid, unlinked and radius-less cases are skipped.
                if (piece is not Component trophy || trophy == null || !(bool)valid.GetValue(piece)) continue;
                if (linked.GetValue(piece) is not Component beacon || beacon == null || !BeaconSpawns.BeaconRadius(beacon, out var radius)) continue;
                Rings.Add(new Ring { Pos = trophy.transform.position, Radius = radius * modifier, Beacon = beacon, Piece = trophy });
            }
        }
    }

    // Every beacon's areaMarker is registered for the lift, then each piece ring gets or
    // reuses a clone of its beacon's CircleProjector, shown only while the beacon's own
    // ring is. Markers of pieces without a ring are switched off, those of destroyed
    // pieces forgotten.
    internal static void UpdateMarkers()
    {
        if (AreaMarker == null || Player.m_localPlayer == null) return;
        var rings = Current();
        // Destroyed projectors are pruned, then every live beacon's ring is added again, so new
        // beacons are lifted on the next call.
        Lifted.RemoveWhere(p => p == null);
        if (BeaconsAll.GetValue(null) is IEnumerable beacons)
            foreach (var beacon in beacons)
                if (beacon is Component component && component != null && AreaMarker.GetValue(beacon) is CircleProjector area && area != null)
                    Lifted.Add(area);
        Shown.Clear();
        foreach (var ring in rings)
        {
            if (ring.Piece == null || ring.Beacon == null || AreaMarker.GetValue(ring.Beacon) is not CircleProjector areaMarker || areaMarker == null) continue;
            if (!PieceMarkers.TryGetValue(ring.Piece, out var marker) || marker == null)
            {
                marker = CreateMarker(areaMarker, ring.Piece.transform);
                PieceMarkers[ring.Piece] = marker;
            }
            // The marker copies its beacon ring's activeSelf, so it shows whenever BuildBeacon
            // shows that beacon's range.
            var active = areaMarker.gameObject.activeSelf;
            if (active)
            {
                // size the ring to the piece's radius while it shows
                marker.m_radius = ring.Radius;
                // Segments follow the radius: radius 15 gives 30, radius 8 gives 16, raised to the
                // minimum of 20.
                marker.m_nrOfSegments = Mathf.Max(20, Mathf.RoundToInt(ring.Radius * 2));
            }
            if (marker.gameObject.activeSelf != active) marker.gameObject.SetActive(active);
            Shown.Add(ring.Piece);
        }
        List<Component> stale = null;
        foreach (var kv in PieceMarkers)
        {
            if (kv.Key == null || kv.Value == null) // piece destroyed (our child too)
                (stale ??= new List<Component>()).Add(kv.Key);
            else if (!Shown.Contains(kv.Key) && kv.Value.gameObject.activeSelf) // ringless or piece unlinked
                kv.Value.gameObject.SetActive(false);
        }
        if (stale != null) foreach (var piece in stale) PieceMarkers.Remove(piece);
    }

    /// <summary>
    /// Cloned under the piece at its origin, so it follows the piece and goes with it; copied child
    /// segments are destroyed. It starts inactive until UpdateMarkers switches it on, and joins
    /// Lifted here.
    /// </summary>
    private static CircleProjector CreateMarker(CircleProjector source, Transform piece)
    {
        var marker = UnityEngine.Object.Instantiate(source.gameObject, piece);
        marker.name = "2ndServer_PieceRing";
        marker.transform.localPosition = Vector3.zero;
        foreach (Transform segment in marker.transform)  // the cloned children go
            UnityEngine.Object.Destroy(segment.gameObject);
        marker.SetActive(false);
        var circle = marker.GetComponent<CircleProjector>();
        Lifted.Add(circle); // lifted like the beacons' own rings
        return circle;
    }

    // raises each segment of a registered ring by the ring height and draws its posts
    [HarmonyPatch(typeof(CircleProjector), "Update")]
    private static class LiftPatch
    {
        /// <summary>
        /// The postfix takes each segment's position after Update as ground and raises the segment:
        /// with lift 2, y=10 goes to 12 and posts span 10 to 12.
        /// </summary>
        private static bool Prepare() => AreaMarker != null;
        private static void Postfix(CircleProjector __instance)
        {
            var lift = RingHeight.Value;
            if (!Lifted.Contains(__instance)) return;
            // Post runs with posts off and at height 0 too, so strips made earlier are disabled
            // rather than left standing; at 0 the dashes stay where Update put them.
            var posts = RingPosts.Value && lift > 0;
            foreach (var segment in Segments(__instance))
            {
                if (segment == null) continue;
                var ground = segment.transform.position;
                segment.transform.position = ground + Vector3.up * lift;
                Post(segment, ground, lift, posts);
            }
        }
    }

    // a LineRenderer strip on each side of a dash, reusing the segment's own material,
    // from the ground up to the raised dash
    private const string PostInName = "2ndServer_Post_In";

    private static void Post(GameObject segment, Vector3 ground, float height, bool show)
    {
        Strip(segment, PostName, 90f, ground, height, show);
        Strip(segment, PostInName, -90f, ground, height, show);
    }

    private static void Strip(GameObject segment, string name, float yaw, Vector3 ground, float height, bool show)
    {
        // Looked up by name under the segment and made only on the first call with show true;
        // later calls just toggle and reposition it.
        var found = segment.transform.Find(name);
        var line = found != null ? found.GetComponent<LineRenderer>() : null;
        if (line == null)
        {
            if (!show) return; // no strip yet to switch off
            Renderer dash = null;
            // Takes the first renderer under the segment that isn't a LineRenderer, so the post
            // strips themselves are never picked, for the material and width.
            foreach (var renderer in segment.GetComponentsInChildren<Renderer>(true))
                if (renderer is not LineRenderer) { dash = renderer; break; }
            if (dash == null || dash.sharedMaterial == null) return;
            // the segment's cross piece is the dash's width
            var size = dash.localBounds.size;
            var scale = dash.transform.lossyScale;
            // Width is the dash's larger horizontal extent in world units, clamped to 0.06–4; a
            // mesh 0.5 wide at scale 0.4 gives 0.2.
            var width = Mathf.Clamp(Mathf.Max(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.z * scale.z)), 0.06f, 4f);
            var go = new GameObject(name);
            go.transform.SetParent(segment.transform, false);
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = dash.sharedMaterial;
            line.useWorldSpace = true;
            line.alignment = LineAlignment.TransformZ;
            line.positionCount = 2;
            line.startWidth = line.endWidth = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
        }
        if (line.enabled != show) line.enabled = show;
        if (!show) return;
        line.SetPosition(0, ground);
        line.SetPosition(1, ground + Vector3.up * height);
    }

    /// <summary>
    /// Snapshot taken at refresh: Pos is the piece's position then, Radius already includes the
    /// modifier; Beacon and Piece serve null checks, marker lookup and AddRings.
    /// </summary>
    private struct Ring
    {
        internal Vector3 Pos;
        internal float Radius;
        internal Component Beacon;
        internal Component Piece;
    }
}
