/*
 * Grants a one-time Surtling Core to each character near Eikthyr when he dies, using a routed RPC.
 * The death patch runs wherever CharacterDrop.OnDeath fires for Eikthyr and broadcasts his centre
 * point. The handler, registered on every peer at Game.Start, checks its own local player and
 * spawns the core locally. Registration at Game.Start makes the handler exist before any broadcast
 * can arrive.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SecondServer
{
    // The first time a character helps kill Eikthyr, one Surtling Core drops for them. The
    // computer that sees him die tells everybody where he fell; each player inside the range at
    // that moment gets a core dropped next to that spot, on their own computer. A unique key on
    // the player marks that the character has had it, so each character gets it once.
    internal static class BossCores
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Same text as UniqueKey, but one names the routed RPC and the other the player key.
        /// </summary>
        private const string Rpc = "2ndServer_EikthyrCore";
        private const string UniqueKey = "2ndServer_EikthyrCore";
        /// <summary>
        /// Compared with the straight-line distance from the player to the boss's centre point, so
        /// a height difference counts too.
        /// </summary>
        private const float Range = 50f;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = Plugin.Synced(cfg, "Gear and rewards", "Eikthyr Surtling Core", true,
                "The first time a character helps kill Eikthyr (within 50 m when he dies), one Surtling Core drops for them. Each character gets it once.");
        }

        private static void OnEikthyrDied(long sender, Vector3 pos)
        {
            Player me = Player.m_localPlayer;
            // Every failed check returns before the key is added, so a player who was dead or out
            // of range stays eligible for a later kill.
            if (!Enabled.Value || me == null || me.IsDead() ||
                Vector3.Distance(me.transform.position, pos) > Range || me.HaveUniqueKey(UniqueKey)) return;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("SurtlingCore") : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Eikthyr core: SurtlingCore prefab not found");
                return;
            }
            // Marked only once the prefab is known to exist. A missing prefab returned above
            // without marking, so the character is not left without a core.
            me.AddUniqueKey(UniqueKey);
            Vector3 offset = Random.insideUnitSphere * 0.5f;
            GameObject drop = UnityEngine.Object.Instantiate(prefab, pos + offset, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            ItemDrop item = drop.GetComponent<ItemDrop>();
            // Stamps the drop with the current world level, cast to a byte.
            if (item != null) item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
            Rigidbody body = drop.GetComponent<Rigidbody>();
            if (body != null)
            {
                // a small upward toss so the core doesn't sink into the ground
                Vector3 push = Random.insideUnitSphere;
                push.y = Mathf.Abs(push.y);
                body.AddForce(push * 5f, ForceMode.VelocityChange);
            }
            me.Message(MessageHud.MessageType.Center, "Eikthyr dropped a Surtling Core for you", 0, null, false);
            Plugin.Log.LogInfo("Eikthyr core: first kill for this character, dropped one Surtling Core");
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            private static void Postfix()
            {
                // Runs on every peer as its game starts, so each one can answer the broadcast.
                ZRoutedRpc.instance.Register<Vector3>(Rpc, OnEikthyrDied);
            }
        }

        // On the computer where Eikthyr dies: tell everybody where he fell.
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static class DeathPatch
        {
            private static void Postfix(CharacterDrop __instance)
            {
                if (!Enabled.Value || ZRoutedRpc.instance == null || Utils.GetPrefabName(__instance.gameObject) != "Eikthyr") return;
                Character character = __instance.GetComponent<Character>();
                Vector3 pos = character != null ? character.GetCenterPoint() : __instance.transform.position;
                // Target 0 is the everybody address, so every peer runs OnEikthyrDied with the
                // same position.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pos);
            }
        }
    }
}
