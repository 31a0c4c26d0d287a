// Stand-in for the game's prefab references, sounds, hurt colliders and explosions.
using System.Collections.Generic;
using UnityEngine;

public class PrefabRef
{
    public GameObject Prefab;
    public string PrefabName;
    public string ResourcePath;

    public bool IsValid() => Prefab != null || !string.IsNullOrEmpty(ResourcePath);
}

public class Sound
{
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) => null;
}

public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact { Heavy }

    public bool deathPit;
    private Vector3 applyForce;
    private Vector3 applyTorque;

    private void PlayerHurt(PlayerAvatar _player) { }
    private void EnemyHurt(Enemy _enemy) { }
    private bool PhysObjectHurt(PhysGrabObject physGrabObject, BreakImpact impact, float hitForce, float hitTorque, bool apply, bool destroyLaunch, Enemy enemy = null) => false;
}

public class ParticleScriptExplosion : MonoBehaviour
{
    // An explosion is only seen through its spawn: it is logged.
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f, float delay = 0f) =>
        Debug.Log($"Explosion at {position}: size {size}, damage {damage}, enemy damage {enemyDamage}");
}

public static class ListExtension
{
    // In place, drawn from Unity's Random (which the mod seeds before each shuffle).
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int k = Random.Range(0, i + 1);
            (list[i], list[k]) = (list[k], list[i]);
        }
    }
}
