/*
 * Keeps walking mobs on the visible ground. Every 0.15 s, for mobs within 150 of the player, a
 * raycast finds the ground under the agent's feet and sets a target baseOffset, and each frame the
 * offset eases towards it. A Harmony postfix on Mob.Awake adds the component to every mob except
 * flying ones and BobMob.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace BigIslands
{
    // Moves a mob's NavMeshAgent.baseOffset towards the ground found under it,
    // while the player is near.
    internal sealed class MobGrounding : MonoBehaviour
    {
        // How often the ground under a mob is measured.
        private const float Interval = 0.15f;
        // Only mobs this close to the player are measured.
        private const float MaxDistance = 150f;
        // How far above the agent's feet the cast starts.
        private const float MaxCorrection = 2.5f;
        // How fast the offset follows the measured ground.
        private const float Speed = 5f;

        private NavMeshAgent _agent;
        private float _base, _target;
        private float _next;

        private void Start()
        {
            _agent = GetComponent<NavMeshAgent>();
            if (_agent == null) { enabled = false; return; }
            _base = _target = _agent.baseOffset;
            _next = Time.time + Random.value * Interval; // don't measure every mob on one frame
        }

        private void Update()
        {
            // Skip disabled agents and mobs scaled down to nothing.
            float scale = transform.lossyScale.y;
            if (!_agent.enabled || scale < 0.01f) return;

            if (Time.time >= _next)
            {
                _next = Time.time + Interval;
                Measure(scale);
            }
            if (!Mathf.Approximately(_agent.baseOffset, _target))
                _agent.baseOffset = Mathf.MoveTowards(
                    _agent.baseOffset, _target, Speed / scale * Time.deltaTime);
        }

        private void Measure(float scale)
        {
            // Off the nav mesh, go back to the agent's own offset.
            if (!_agent.isOnNavMesh || GameManager.instance == null) { _target = _base; return; }

            PlayerMovement p = PlayerMovement.Instance;
            // A mob out of range keeps its last target rather than resetting it.
            if (p == null || (p.transform.position - transform.position).sqrMagnitude > MaxDistance * MaxDistance)
                return;

            // Cast down from above the agent's feet and follow the ground found there.
            Vector3 c = transform.position;
            // Feet are the position minus the current offset in world units, so the measurement
            // ignores the offset already applied.
            c.y -= _agent.baseOffset * scale;
            // The 5 m ray from 2.5 m above finds ground up to 2.5 m below the feet. Hits with
            // normal.y at or below 0.3, such as walls and steep slopes, are ignored.
            bool hit = Physics.Raycast(c + Vector3.up * MaxCorrection, Vector3.down,
                out var h, 5f, GameManager.instance.whatIsGround, QueryTriggerInteraction.Ignore)
                && h.normal.y > 0.3f;
            // Example: ground 1 m above the feet at scale 2 gives a target of _base + 0.5.
            _target = hit ? _base + (h.point.y - c.y) / scale : _base;
        }

        [HarmonyPatch(typeof(Mob), "Awake")]
        private static class Attach
        {
            private static void Postfix(Mob __instance)
            {
                // Flying mobs and Bob keep their own height.
                if (__instance is MobFlying || __instance is BobMob) return;
                if (__instance.GetComponent<MobGrounding>() == null)
                    __instance.gameObject.AddComponent<MobGrounding>();
            }
        }
    }
}
