/*
 * Stands in for Norse Sense, an outside plug-in that can't be had here: a small working
 * replacement with its plug-in class, which starts a SpawnView, the ground classes of its spawn
 * overlay and SpawnRules.Classify, which sorts a point into them, and SpawnView, which keeps a
 * vertical line marker, coloured by the spawner's kind, over each creature spawner near the local
 * player.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace NorseSense
{
    [BepInPlugin("NorseSense", "Norse Sense", "1.0.0")]
    public class NorseSensePlugin : BaseUnityPlugin
    {
        private void Awake() => gameObject.AddComponent<SpawnView>();
    }

    public enum SpawnClass : byte
    {
        Protected = 2,
        Steep = 3,
        Exposed = 4,
        Water = 5,
        RaidOnly = 6,
    }

    public static class SpawnRules
    {
        private const float SeaLevel = 0f;

        // Below the sea is water; any other ground is open to monsters.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SpawnClass Classify(in Vector3 p)
        {
            if (p.y < SeaLevel) return SpawnClass.Water;
            return SpawnClass.Exposed;
        }
    }

    public class SpawnView : MonoBehaviour
    {
        private const float Range = 64f, MarkerHeight = 4f;

        public static Color SpawnerHostileColor = new Color(1f, 0.3f, 0.2f);
        public static Color SpawnerPassiveColor = new Color(0.3f, 0.9f, 0.3f);
        public static Color SpawnerBlockedColor = new Color(0.3f, 0.6f, 1f);

        private readonly Dictionary<CreatureSpawner, LineRenderer> _spawnerMarkers = new();
        private float _nextRefresh;

        private void Update()
        {
            if (Player.m_localPlayer == null || Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 1f;
            RefreshSpawners(Player.m_localPlayer.transform.position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshSpawners(Vector3 center)
        {
            foreach (var spawner in FindObjectsOfType<CreatureSpawner>())
            {
                var pos = spawner.transform.position;
                var near = (pos - center).sqrMagnitude <= Range * Range;
                if (!_spawnerMarkers.TryGetValue(spawner, out var line))
                {
                    if (!near) continue;
                    var go = new GameObject("SpawnerMarker");
                    go.transform.SetParent(transform, false);
                    line = go.AddComponent<LineRenderer>();
                    line.useWorldSpace = true;
                    line.positionCount = 2;
                    line.startWidth = line.endWidth = 0.2f;
                    _spawnerMarkers[spawner] = line;
                }
                if (line.gameObject.activeSelf != near) line.gameObject.SetActive(near);
                if (!near) continue;
                line.SetPosition(0, pos);
                line.SetPosition(1, pos + Vector3.up * MarkerHeight);
                var prefab = spawner.m_creaturePrefab;
                line.startColor = line.endColor = prefab != null && prefab.GetComponent<MonsterAI>() != null
                    ? SpawnerHostileColor : SpawnerPassiveColor;
            }
            // markers of destroyed spawners go with them
            foreach (var spawner in new List<CreatureSpawner>(_spawnerMarkers.Keys))
            {
                if (spawner != null) continue;
                Destroy(_spawnerMarkers[spawner].gameObject);
                _spawnerMarkers.Remove(spawner);
            }
        }
    }
}
