/*
 * Stands in for the game's characters (the game can't be had here): Character with its status
 * effects updated each frame and a death that runs OnDeath (which runs its CharacterDrop's),
 * Humanoid with the unarmed weapon and unequipping, CharacterDrop, and MessageHud's message types.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private const float Height = 1.8f;
    protected SEMan m_seman;
    private bool m_dead;

    protected void Awake() => m_seman = new SEMan(this);

    protected void Update() => m_seman.Update(Time.deltaTime);

    public SEMan GetSEMan() => m_seman;

    public bool IsDead() => m_dead;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (Height / 2f);

    // Only the death matters here: health at or below 0 kills, once.
    public void SetHealth(float health)
    {
        if (m_dead || health > 0f) return;
        m_dead = true;
        OnDeath();
    }

    protected virtual void OnDeath()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => item.m_equipped = false;
}

public class CharacterDrop : MonoBehaviour
{
    public List<GameObject> m_drops = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDeath()
    {
        foreach (GameObject prefab in m_drops) Instantiate(prefab, transform.position, Quaternion.identity);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
}
