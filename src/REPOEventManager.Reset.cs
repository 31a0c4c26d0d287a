/*
 * ResetAll clears the per-level state of the mod's event patches before a new level. It turns off
 * haul scaling and resets the spawn override. It then clears the manager's multipliers and
 * active-event list, calls each patch's Reset in a fixed order, restores player visibility, and
 * clears client-side event flags. The whole sequence sits in one try block. An exception from any
 * Reset stops all the calls after it for that run and is only logged. Calls near the top of the
 * list are therefore the most certain to run.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace REPOConomyMod
{
    // Static helper class for REPOEventPatches.ResetAll
    public static class REPOEventPatchesReset
    {
        /// <summary>
        /// Order matters only for failures. The first Reset that throws ends the run, so every
        /// later entry keeps its state from the previous level.
        /// </summary>
        public static void ResetAll()
        {
            try
            {
                // Reset haul scaling and spawn override
                REPOConomyPlus.Patch_RoundDirector_StartRoundLogic.IsHaulScaled = false;
                Patch_ValuableSpawn_Override.Reset();
                
                // Reset all tracked event multipliers and manager state
                REPOEventManager.ResetMultipliers();
                // Cleared right after the multipliers, before any per-patch Reset runs.
                REPOEventManager.ActiveEvents.Clear();


                Patch_EnemySpeed.Reset();
                Patch_EnemiesFasterOnKill.Reset();
                Patch_CriticalHits.Reset();
                Patch_Dodge.Reset();
                Patch_FakeValuables.Reset();
                Patch_ValueDecay.Reset();
                Patch_EnemyHealOnDamage.Reset();
                Patch_EnemyWeightModifiers.Reset();
                Patch_ValuableWeightModifiers.Reset();
                Patch_ValueLottery_Fixed.Reset();
                BossFightManager.Reset();
                Patch_GoldenTouch.Reset();
                Patch_ExplosiveValuables_Setup.Reset();
                Patch_ExplosiveValuables_Explode.Reset();
                Patch_PhantomObjects.Reset();
                Patch_ScaleInCart_TrackCart.Reset();
                Patch_ValuableScaling_Unified.Reset();
                Patch_FoggyVision.Reset();
                Patch_HotPotato.Reset();
                Patch_PlayerRevival_Death.Reset();
                Patch_TooQuiet_EnforceDelay.Reset();
                // Has its own try inside, so a failure while restoring visuals is logged there and
                // the list continues.
                REPOEventPatchesReset.ResetInvisiblePlayers();
                // Zeroes the two-second awareness timer so the first notification of a level waits
                // the full interval.
                Patch_EnemiesOmniscient.Reset();
                Patch_PitImmunity_Player.Reset();
                InvincibleHorrorManager.Reset();
                Patch_MagneticValuables.Reset();
                SmashBrosManager.Reset();
                
                // Reset found map flag
                Patch_FoundMap_RevealAll.Reset();
                
                // Reset earthquake timer
                Patch_Earthquake.Reset();
                
                // Reset night vision timer
                Patch_NightVision.Reset();
                
                // Called between the night-vision and enemy-scaling resets.
                Patch_ShadowClones.Reset();
                
                // Reset enemy scaling multipliers
                EnemyScaling.Patch_EnemyHealth_OnSpawn.Reset();

                // Reset client event flags (clients set these via RPC only — must reset each level)
                REPOConomyNetworkHandler.ResetClientFlags();

                // The batch from here to the end of the list follows the same rule: each call runs
                // only if every call above it returned without throwing.
                Patch_PlayerSizeModifiers.Reset();
                Patch_ArmStrengthModifiers.Reset();
                Patch_TotalDarkness.Reset();
                Patch_DangerousValuables.Reset();
                Patch_CloakedValuables.Reset();
                Patch_RunawayValuables.Reset();
                Patch_TeleportingEnemies.Reset();
                Patch_SharedPain.Reset();
                Patch_ExplosiveThrowValuables.Reset();
                Patch_SharedHealing.Reset();
                Patch_LowHealthSpeedBoost.Reset();
                Patch_RoomGravity.Reset();
                Patch_ValuableEncumbrance.Reset();
                Patch_SpeedRooms.Reset();
                Patch_EnemyTouchShock.Reset();
                Patch_DoubleJump.Reset();
                Patch_RandomPlayerTeleportations.Reset();
                Patch_CursedValuables.Reset();
                Patch_StickyValuables.Reset();
                
                // Shell batch resets
                REPOConomyMod.SingleExtractionHelper.Reset();
                Patch_LastBreath.Reset();
                Patch_ValueModifiers.Reset();
                Patch_Bloodthirst.Reset();
                Patch_GlassEnemies.Reset();
                Patch_GuardianShield.Reset();
                Patch_DamageWard.Reset();
                Patch_TitansVigor.Reset();
                Patch_RegenerationAura.Reset();
                Patch_BloodthirstyHealer.Reset();
                Patch_SecondWind.Reset();
                Patch_AdrenalineSurge_Monitor.Reset();
                Patch_GlassJaw.Reset();
                Patch_AdrenalineCrash.Reset();
                Patch_SoulDrain.Reset();
                Patch_SluggishRecovery_Track.Reset();
                Patch_AchillesHeel.Reset();
                Patch_VampiricPact_Heal.Reset();
                Patch_TugOfWar_Regen.Reset();
                Patch_JuggernautEnemies.Reset();
                Patch_HardenedCores.Reset();
                Patch_PlagueBearers_Apply.Reset();
                Patch_PhaseShield.Reset();
                Patch_VengefulHorde.Reset();
                Patch_BrittleBonesEnemies.Reset();
                Patch_SelfDestructEnemies.Reset();
                Patch_ExposedCores.Reset();
                Patch_BleedingEnemies_Apply.Reset();
                Patch_BleedingEnemies_Tick.Reset();
                Patch_GlassJawEnemies.Reset();
                Patch_ExposedWeakpoint.Reset();
                Patch_BulkyEnemies.Reset();
                Patch_QuickRecovery_Track.Reset();
                Patch_QuickRecovery_Tick.Reset();
                Patch_HardyEnemies.Reset();
                Patch_SecondSkin.Reset();
                Patch_GlassCannonEnemies_HP.Reset();
                Patch_VampiricVitality_Regen.Reset();
                Patch_AdaptiveEnemies.Reset();
                Patch_EnragedOnHit.Reset();
                Patch_ScavengerEnemies_HP.Reset();
                Patch_ToughLove_Heal.Reset();
                Patch_FrailEnemies.Reset();
                Patch_SoulHarvest.Reset();
                Patch_BrittleShells.Reset();
                Patch_LootValueBonuses.Reset();
                Patch_CompoundInterest.Reset();
                Patch_TreasureSense.Reset();
                Patch_LootValuePenalties.Reset();
                Patch_LootDecay.Reset();
                Patch_LootValueWindfalls.Reset();
                Patch_LootGain.Reset();
                Patch_SecondChance.Reset();
                Patch_AppraisersGlow.Reset();
                Patch_ReinforcedBaseline.Reset();
                Patch_LootValueTaxes.Reset();
                Patch_LootFadeAndFee.Reset();
                Patch_LootValueGambles.Reset();
                Patch_LootTrade.Reset();
                Patch_HeadsOrTails.Reset();
                Patch_ExtractionBeacons.Reset();
                Patch_EnvExtraction.Reset();
                Patch_RichFacility_Bonus.Reset();
                Patch_ScatteredRiches.Reset();
                Patch_CrystalAir.Reset();
                Patch_FlickeringPower.Reset();
                Patch_PowerSurge.Reset();
                Patch_LootedFacility.Reset();
                Patch_HazardousSparks.Reset();
                Patch_PhantomQuota.Reset();
                Patch_DimFacility.Reset();
                Patch_FrostCreep.Reset();
                Patch_ColdFacility.Reset();
                Patch_StiffDoors.Reset();
                Patch_AgedTubes.Reset();
                Patch_ColoredLights.Reset();
                Patch_PulsingLights.Reset();
                Patch_FloatingDust.Reset();
                Patch_ReverbHall.Reset();
                Patch_ShuffledLoot.Reset();
                Patch_LuckyScraps.Reset();
                Patch_MagneticCarts.Reset();
                Patch_DeafToMonsters.Reset();
                Patch_EnemySpeedUniversal.Reset();
                Patch_EnemyRBSpeed.Reset();
                Patch_BlinkingHaze.Reset();
                Patch_LoneWolf.Reset();
                Patch_RestorativeRooms.Reset();
                Patch_HostileRooms.Reset();
                Patch_PlayerStatMods.Reset();
                Patch_KillRecharge.Reset();
                Patch_VitalHaul.Reset();
                Patch_OffGridMap.Reset();
                Patch_BattleHardened.Reset();

                // Logged only when every call above returned normally. If this line is missing
                // after a reset error, some later entries were skipped.
                REPOConomyPlugin.Logger.LogInfo("[EventPatches] All patches reset for new level");
            }
            catch (Exception ex)
            {
                // Logs only the message, not the stack trace, so the failing Reset is not named
                // here.
                REPOConomyPlugin.Logger.LogError($"[EventPatches] Reset error: {ex.Message}");
            }
        }
        // Повертає видимість усім гравцям між рівнями
        private static void ResetInvisiblePlayers()
        {
            // Makes each player visible again. For each listed avatar that has visuals, it
            // reactivates meshParent and enables every Renderer beneath the visuals. There is no
            // try per player, so an error on one avatar stops the loop for those that follow.
            try
            {
                // With no GameDirector or player list there is nothing to restore, so the method
                // warns and returns.
                if (GameDirector.instance == null || GameDirector.instance.PlayerList == null)
                {
                    REPOConomyPlugin.Logger.LogWarning("[InvisiblePlayers] GameDirector or PlayerList is null during reset");
                    return;
                }

                foreach (var playerAvatar in GameDirector.instance.PlayerList)
                {
                    // Entries without visuals are skipped rather than failing the loop.
                    if (playerAvatar == null || playerAvatar.playerAvatarVisuals == null)
                        continue;

                    // Активувати meshParent
                    if (playerAvatar.playerAvatarVisuals.meshParent != null)
                        playerAvatar.playerAvatarVisuals.meshParent.SetActive(true);

                    // Включити всі рендерери
                    Renderer[] allRenderers = playerAvatar.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true);
                    // The renderer list was gathered with includeInactive set to true, so
                    // renderers under disabled children are also enabled and show once their
                    // parent becomes active.
                    foreach (var r in allRenderers)
                    {
                        if (r != null) r.enabled = true;
                    }
                }

                REPOConomyPlugin.Logger.LogInfo("[InvisiblePlayers] Reset - all players visible");
            }
            catch (Exception ex)
            {
                // Unlike ResetAll, this logs the stack trace.
                REPOConomyPlugin.Logger.LogError($"[InvisiblePlayers] Reset error: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
