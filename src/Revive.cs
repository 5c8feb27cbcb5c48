using UnityEngine;

namespace ShipMedbay
{
    /// <summary>
    /// Heals and revives as every peer applies them. A bad index, or a player who is not in the
    /// right state, changes nothing.
    /// </summary>
    internal static class Revive
    {
        internal static void Heal(int who, int amount)
        {
            var p = Host.Player(who);
            if (p == null || p.isPlayerDead) return;
            p.health = Mathf.Min(100, p.health + amount);
            p.criticallyInjured = false;
            Medbay.Healed(p);
        }

        /// <summary>The spot is ship-local, so it is turned into world space through the elevator.</summary>
        internal static void Apply(int who, Vector3 shipLocalPos, float yaw, int hp)
        {
            var p = Host.Player(who);
            var e = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (p == null || !p.isPlayerDead || e == null) return;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = hp;
            p.criticallyInjured = false;
            p.transform.position = e.TransformPoint(shipLocalPos);
            p.transform.rotation = Quaternion.Euler(0, yaw, 0);
            // The body goes, so the pod no longer offers to revive them.
            if (p.deadBody != null) Object.Destroy(p.deadBody.gameObject);
            p.deadBody = null;
            Medbay.Revived(p);
        }
    }
}
