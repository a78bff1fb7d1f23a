// Working replacement of the Gunworks gun framework (ralbevik.gunworks 0.1.0): the rounds a gun fires (tracer,
// gravity, range, striking what they meet) and the damage a round deals where it lands.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gunworks
{
    /// <summary>Sits on a gun's root and moves the rounds that gun fired.</summary>
    public partial class Flight : MonoBehaviour
    {
        public Transform gun;
        private readonly List<Round> rounds = new List<Round>();
        private Round landing;

        private sealed partial class Round
        {
            public LineRenderer line, core;
            public Light light;
            public Vector3 at, velocity;
            public Player gunner;
            public RoundSpec spec;
            public float travelled, range;
        }

        internal void Launch(Player gunner, MountedGun from, Vector3 at, Vector3 direction)
        {
            var spec = from.Round;
            var body = new GameObject("round");
            var core = new GameObject("core");
            core.transform.SetParent(body.transform, false);
            var round = new Round
            {
                gunner = gunner, spec = spec, range = from.Fire.Range, at = at, velocity = direction.normalized * spec.Speed,
                line = Line(body, spec.TracerWidth, spec.Glow), core = Line(core, spec.CoreWidth, spec.Core), light = body.AddComponent<Light>()
            };
            round.light.color = spec.Glow;
            round.light.range = 2f;
            rounds.Add(round);
            Draw(round);
            Show(round, true);
        }

        private static LineRenderer Line(GameObject owner, float width, Color color)
        {
            var line = owner.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.widthMultiplier = width;
            line.startColor = line.endColor = color;
            return line;
        }

        /// <summary>The tracer runs TracerLength back from the round along its flight; the core is its front half.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Draw(Round round)
        {
            round.line.transform.position = round.at;
            var tail = round.at - round.velocity.normalized * round.spec.TracerLength;
            round.line.SetPosition(0, tail);
            round.line.SetPosition(1, round.at);
            round.core.SetPosition(0, Vector3.Lerp(tail, round.at, 0.5f));
            round.core.SetPosition(1, round.at);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Show(Round round, bool on)
        {
            round.line.enabled = round.core.enabled = on;
            round.light.enabled = on;
        }

        /// <summary>The round being landed strikes what it hit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Land(RaycastHit hit)
        {
            if (landing != null && hit.collider) Damage.Strike(landing.gunner, hit.collider, hit.point, landing.velocity.normalized, landing.spec);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            for (int i = rounds.Count - 1; i >= 0; i--)
            {
                var round = rounds[i];
                var step = round.velocity * dt;
                float length = step.magnitude;
                if (length > 0f && Strikes(round, step / length, length, out var hit))
                {
                    round.at = hit.point;
                    Draw(round);
                    landing = round;
                    Land(hit);
                    landing = null;
                    Drop(i);
                    continue;
                }
                round.at += step;
                round.velocity += Vector3.down * (round.spec.Gravity * dt);
                round.travelled += length;
                if (round.travelled >= round.range) Drop(i);
                else Draw(round);
            }
        }

        /// <summary>The nearest hit along the step, leaving out the firing gun and its gunner.</summary>
        private bool Strikes(Round round, Vector3 direction, float length, out RaycastHit nearest)
        {
            nearest = default;
            float best = float.MaxValue;
            foreach (var hit in Physics.RaycastAll(round.at, direction, length, Gun.Mask, QueryTriggerInteraction.Ignore))
            {
                var struck = hit.collider.transform;
                if (hit.distance >= best || (gun && struck.IsChildOf(gun)) || (round.gunner && struck.IsChildOf(round.gunner.transform))) continue;
                best = hit.distance;
                nearest = hit;
            }
            return best < float.MaxValue;
        }

        private void Drop(int index)
        {
            var round = rounds[index];
            rounds.RemoveAt(index);
            Show(round, false);
            Destroy(round.line.gameObject);
        }

        private void OnDestroy()
        {
            for (int i = rounds.Count - 1; i >= 0; i--) Drop(i);
        }
    }

    public static partial class Damage
    {
        /// <summary>Deals the round's pierce damage and push to the IDestructible struck.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Strike(Player gunner, Collider collider, Vector3 point, Vector3 dir, RoundSpec spec)
        {
            var target = collider.GetComponentInParent<IDestructible>();
            if (target == null) return;
            var hit = new HitData { m_point = point, m_dir = dir, m_pushForce = spec.PushForce, m_ranged = true, m_hitCollider = collider };
            hit.m_damage.m_pierce = spec.Damage?.Invoke() ?? 0f;
            if (gunner) hit.SetAttacker(gunner);
            target.Damage(hit);
        }
    }
}
