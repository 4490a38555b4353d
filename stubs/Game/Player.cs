/*
 * Stands in for the game's Player (the game can't be had here), core part: the local player,
 * the foods eaten and their totals, unique keys, messages (printed to the console) and the
 * comfort level Rested reads. PlayerDeath.cs and PlayerBuild.cs hold the other parts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public int m_comfortLevel = 1;
    private readonly List<Food> m_foods = new();
    private readonly HashSet<string> m_uniques = new();

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    // The live list: eating adds to it.
    public List<Food> GetFoods() => m_foods;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 25f;
        stamina = 50f;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public void AddUniqueKey(string name) => m_uniques.Add(name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool notify = false) =>
        Console.WriteLine($"[Message {type}] {msg}");
}
