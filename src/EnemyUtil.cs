/*
 * Provides shared reflection handles for the game's private enemy and player health fields, and
 * two helpers built on them that the event patches call from their postfixes. Both helpers walk
 * the same chain: EnemyParent's Enemy field, then that Enemy's HasHealth flag and Health
 * component, then the component's current health. SpawnEnemyOrbs picks a valuable prefab by size
 * and creates it at the enemy, locally in single player or as a Photon room object in multiplayer.
 * EnemyDead reports whether that chain ends in a current health of zero or less.
 */
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    internal static class EnemyUtil
    {
        /// <summary>
        /// Resolved once when the class is first used, so the patches reuse these handles rather
        /// than looking fields up on every hit.
        /// </summary>
        public static readonly FieldInfo FI_Enemy = AccessTools.Field(typeof(EnemyParent), "Enemy");
        public static readonly FieldInfo FI_Enemy_Health = AccessTools.Field(typeof(Enemy), "Health");
        public static readonly FieldInfo FI_Enemy_HasHealth = AccessTools.Field(typeof(Enemy), "HasHealth");
        public static readonly FieldInfo FI_enemyHealthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        public static readonly FieldInfo FI_playerHealth = AccessTools.Field(typeof(PlayerHealth), "health");

        public static void SpawnEnemyOrbs(EnemyParent ep, int count, bool forceBig)
        {
            try
            {
                Enemy enemy = FI_Enemy.GetValue(ep) as Enemy;
                if (enemy == null) return;
                // Prefers the enemy's custom valuable spawn point and falls back to its center
                // transform.
                Transform spawn = enemy.CustomValuableSpawnTransform != null
                    ? enemy.CustomValuableSpawnTransform
                    : enemy.CenterTransform;
                if (spawn == null || AssetManager.instance == null) return;
                GameObject prefab;
                // forceBig overrides the difficulty choice; otherwise Difficulty2 gives the medium
                // orb, Difficulty3 the big one, and any other difficulty the small one.
                if (forceBig)
                {
                    prefab = AssetManager.instance.enemyValuableBig;
                }
                else
                {
                    prefab = AssetManager.instance.enemyValuableSmall;
                    if (ep.difficulty == EnemyParent.Difficulty.Difficulty2)
                        prefab = AssetManager.instance.enemyValuableMedium;
                    else if (ep.difficulty == EnemyParent.Difficulty.Difficulty3)
                        prefab = AssetManager.instance.enemyValuableBig;
                }
                if (prefab == null) return;
                // A count of zero or less spawns nothing.
                for (int i = 0; i < count; i++)
                {
                    if (!SemiFunc.IsMultiplayer())
                    {
                        Object.Instantiate(prefab, spawn.position, Quaternion.identity);
                    }
                    else
                    {
                        // The room object is created from the resource path "Valuables/" plus the
                        // prefab's name, so that name must match an entry under that folder.
                        PhotonNetwork.InstantiateRoomObject(
                            "Valuables/" + prefab.name,
                            spawn.position,
                            Quaternion.identity,
                            0);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged and swallowed, and any orbs already created in the loop stay.
                REPOConomyPlugin.Logger.LogError("[SpawnEnemyOrbs] " + e.Message);
            }
        }

        /// <summary>
        /// Returns false whenever a link in the chain is null or HasHealth is false, so only an
        /// enemy with a health component at 0 or below counts as dead.
        /// </summary>
        public static bool EnemyDead(EnemyParent ep)
        {
            Enemy enemy = FI_Enemy.GetValue(ep) as Enemy;
            if (enemy == null) return false;
            if (!(bool)FI_Enemy_HasHealth.GetValue(enemy)) return false;
            EnemyHealth health = FI_Enemy_Health.GetValue(enemy) as EnemyHealth;
            if (health == null) return false;
            int cur = (int)FI_enemyHealthCurrent.GetValue(health);
            return cur <= 0;
        }
    }
}
