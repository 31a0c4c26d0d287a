using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace REPOConomyMod.Tests
{
    /// <summary>The modifiers that act on what the game always has: a dead enemy's despawn, the
    /// AssetManager's orbs, the truck, the local player's collision and cameras.</summary>
    public class GameObjectsTests : GameTest
    {
        private static ValuableObject[] Orbs() => Object.FindObjectsOfType<ValuableObject>().Where(v => v.name.StartsWith("Enemy Valuable")).ToArray();

        [Fact]
        public void AKillDropsOrbsHurtsThePlayersWithinFiveMetresAndHealsTheNearest()
        {
            ForceOnlyModifiers("death_throes", "adaptive_enemies", "tough_love");
            Game.LoadLevel(3);
            // 3 m and 6 m from where the enemy spawns.
            PlayerAvatar near = Game.SpawnPlayer("Alice"), far = Game.SpawnPlayer("Bob");
            near.playerHealth.Hurt(50, false);
            Game.SpawnEnemy("Duck", 10).Hurt(10, Vector3.zero);
            UnityHost.Tick();
            // The game's orb and Adaptive Enemies' one, each valued as it starts.
            Assert.Equal(2, Orbs().Count(o => o.dollarValueCurrent > 0));
            // Death Throes takes 10 from the near one alone, Tough Love gives it 15.
            Assert.Equal((55, 100), (Game.PlayerHealthNow(near), Game.PlayerHealthNow(far)));
        }

        [Fact]
        public void GiantPlayerScalesTheLocalPlayersCollisionAndCamerasAndLongReachDoublesItsRange()
        {
            ForceOnlyModifiers("giant_player", "long_reach");
            Game.LoadLevel(2);
            PlayerAvatar player = Game.SpawnPlayer("Alice");
            UnityHost.Tick(120);
            Vector3 giant = Vector3.one * 1.5f;
            Assert.Equal((giant, giant, giant), (PlayerCollision.instance.StandCollision.localScale, PlayerCollision.instance.CrouchCollision.localScale, PlayerCollisionStand.instance.transform.localScale));
            Assert.Equal((new Vector3(0f, 1.6f, 0f) * 1.5f, 1.5f), (CameraPosition.instance.playerOffset, CameraCrouchPosition.instance.Position));
            Assert.Equal((8f, 3f), (player.physGrabber.grabRange, player.physGrabber.grabStrength));
        }

        [Fact]
        public void KamikazeEnemiesDropAGrenadeAboveTheTruckAndOrbsSpawnInARoomToo()
        {
            ForceOnlyModifiers("kamikaze_enemies");
            foreach (bool room in new[] { false, true })
            {
                if (room) Join("Bob");
                Game.LoadLevel(2);
                Assert.Equal(TruckScreenText.instance.transform.position + Vector3.up * 2f, Object.FindObjectOfType<ItemGrenadeExplosive>().transform.position);
            }
            string log = ConsoleOf(() => { Game.SpawnEnemy("Duck", 10).Hurt(10, Vector3.zero); UnityHost.Tick(); });
            Assert.DoesNotContain("Failed to Instantiate", log);
            Assert.Single(Orbs());
        }
    }
}
