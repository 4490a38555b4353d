/*
 * Stands in for the game's spawners (the game can't be had here), plainly: SpawnSystem spawns its
 * own spawns and the current raid's near itself at an interval, each where IsSpawnPointGood accepts
 * the point; RandEventSystem holds the current raid's spawns; CreatureSpawner puts its creature back
 * once the last one is gone and its respawn time has passed; SpawnArea spawns its prefabs near
 * itself in turn; MonsterAI marks hostile creatures.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_insidePlayerBase;
    }

    private const float Interval = 4f;
    public List<SpawnData> m_spawners = new List<SpawnData>();
    public float m_spawnRadius = 20f;
    private float m_nextSpawn;

    private void Update()
    {
        if (Time.time < m_nextSpawn) return;
        m_nextSpawn = Time.time + Interval;
        Spawn(m_spawners);
        var raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentSpawners() : null;
        if (raid != null) Spawn(raid);
    }

    private void Spawn(List<SpawnData> spawns)
    {
        foreach (var spawn in spawns)
        {
            var point = Near(transform.position, m_spawnRadius);
            if (IsSpawnPointGood(spawn, ref point)) Place(spawn.m_prefab, point);
        }
    }

    // The game's own tests (terrain, biome, distance to players) have nothing to read here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        return true;
    }

    // a live copy of the prefab at point (the stand-ins' prefabs may be kept inactive)
    internal static GameObject Place(GameObject prefab, Vector3 point)
    {
        var creature = Instantiate(prefab, point, Quaternion.identity);
        creature.SetActive(true);
        return creature;
    }

    // a random point on flat ground within radius of center
    internal static Vector3 Near(Vector3 center, float radius)
    {
        var angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
        var distance = UnityEngine.Random.Range(0f, radius);
        return new Vector3(center.x + Mathf.Cos(angle) * distance, center.y, center.z + Mathf.Sin(angle) * distance);
    }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    // the active raid's spawns, null while there is no raid
    public List<SpawnSystem.SpawnData> m_raidSpawns;

    private void Awake() => instance = this;

    public List<SpawnSystem.SpawnData> GetCurrentSpawners() => m_raidSpawns;
}

public class CreatureSpawner : MonoBehaviour
{
    private const float RespawnTime = 20f;
    public GameObject m_creaturePrefab;
    public bool m_spawnInPlayerBase;
    private GameObject m_spawned;
    private float m_nextSpawn;

    private void Update() => UpdateSpawner();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawner()
    {
        if (m_spawned != null || Time.time < m_nextSpawn) return;
        m_spawned = SpawnSystem.Place(m_creaturePrefab, transform.position);
        m_nextSpawn = Time.time + RespawnTime;
    }
}

public class SpawnArea : MonoBehaviour
{
    private const float Interval = 10f;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public float m_spawnRadius = 10f;
    private float m_nextSpawn;
    private int m_next;

    private void Update()
    {
        if (Time.time < m_nextSpawn || m_prefabs.Count == 0) return;
        m_nextSpawn = Time.time + Interval;
        var prefab = m_prefabs[m_next++ % m_prefabs.Count];
        if (FindSpawnPoint(prefab, out var point)) SpawnSystem.Place(prefab, point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        point = SpawnSystem.Near(transform.position, m_spawnRadius);
        return true;
    }
}

public class MonsterAI : MonoBehaviour
{
}
