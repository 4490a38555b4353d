/*
 * Stands in for the game's world objects (the game can't be had here): Game with the world level
 * and the gear bonus per level, ObjectDB with the registered status effects, WearNTear pieces
 * whose health comes from their ZDO, and status effects with Rested and the manager that adds and
 * updates them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelGearBaseDamage = 120f;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Console.WriteLine($"Game started (world level {m_worldLevel})");
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new();

    private void Awake() => instance = this;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s.NameHash() == nameHash);
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 1000f;
    public GameObject m_new, m_worn, m_broken;
    private float m_healthPercentage = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        ZNetView nview = GetComponent<ZNetView>();
        // No stored health reads as 0, so such a piece shows as broken.
        if (nview != null && nview.IsValid()) m_healthPercentage = nview.GetZDO().GetFloat(ZDOVars.s_health) / m_health;
        UpdateVisual(false);
    }

    private void UpdateVisual(bool triggerEffects)
    {
        if (m_new) m_new.SetActive(m_healthPercentage > 0.75f);
        if (m_worn) m_worn.SetActive(m_healthPercentage > 0.25f && m_healthPercentage <= 0.75f);
        if (m_broken) m_broken.SetActive(m_healthPercentage <= 0.25f);
    }
}

public class StatusEffect
{
    public string m_name;
    public float m_ttl, m_time;
    public Character m_character;

    public int NameHash() => m_name.GetHashCode();

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character) => m_character = character;

    public virtual void ResetTime() => m_time = 0f;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 480f, m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    public override void ResetTime()
    {
        base.ResetTime();
        UpdateTTL();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTTL()
    {
        int comfort = m_character is Player player ? player.m_comfortLevel : 1;
        m_ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
    }
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character) => m_character = character;

    // Starts a copy of the registered effect, or refreshes the running one when resetTime is set.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se != null)
        {
            if (resetTime) se.ResetTime();
            return se;
        }
        se = ObjectDB.instance.GetStatusEffect(nameHash).Clone();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.UpdateStatusEffect(dt);
    }
}
