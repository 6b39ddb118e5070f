/*
 * Flies a straight damage bolt and settles its hits. Spawn builds a capsule core and a glow under
 * a new object, normalizes the direction and adds the bolt to RunManager's Projectiles list. Each
 * frame Update ages the bolt, moves it, and tests every enemy in RunManager.Enemies for overlap on
 * the ground plane. A hit may roll a crit from the player's stats, deals damage and may start a
 * chain of hops to nearby enemies. The pierce count decides how many more enemies the bolt passes
 * through before it is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Voidforged
{
    public class Projectile : MonoBehaviour
    {
        public Vector3 dir = Vector3.forward;
        public float speed = 24f;
        public float damage = 12f;
        public float life = 1f;
        public int pierce; // remaining extra targets

        /// <summary>
        /// Size is floored at 0.12 so a zero size still gives a visible bolt; the core is turned 90
        /// degrees on X so the capsule's long axis lies along the bolt's forward.
        /// </summary>
        public static Projectile Spawn(Vector3 pos, Vector3 dir, float speed, float dmg, float life, int pierce, float size)
        {
            var g = new GameObject("Bolt");
            g.transform.position = pos;
            g.transform.localScale = Vector3.one;
            float s = Mathf.Max(0.12f, size);

            var core = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            core.name = "Core";
            GameBootstrap.KillCollider(core);
            core.transform.SetParent(g.transform, false);
            core.transform.localRotation = Quaternion.Euler(90, 0, 0);
            core.transform.localScale = new Vector3(s * 0.55f, s * 1.6f, s * 0.55f);
            var r = core.GetComponent<MeshRenderer>();
            r.sharedMaterial = GameBootstrap.I.MatProjectile;
            r.shadowCastingMode = ShadowCastingMode.Off;

            var glow = GlowSprite.Attach(g.transform, Vector3.zero, new Color(0.45f, 0.95f, 1f), s * 3.4f, 1.3f);
            glow.pulseAmount = 0f;

            var p = g.AddComponent<Projectile>();
            // A zero or near-zero direction falls back to forward, which also keeps the
            // LookRotation below from getting a zero vector.
            p.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            p.speed = speed; p.damage = dmg; p.life = life; p.pierce = pierce;
            g.transform.rotation = Quaternion.LookRotation(p.dir);
            if (RunManager.I != null) RunManager.I.Projectiles.Add(p);
            return p;
        }

        /// <summary>
        /// Enemies this bolt has already damaged, so a piercing bolt never hits the same enemy
        /// twice, even on later frames while it still overlaps.
        /// </summary>
        readonly List<Enemy> _hit = new List<Enemy>(8);

        void Update()
        {
            float dt = Time.deltaTime;
            life -= dt;
            // Return at once so a spent bolt neither moves nor hits on its last frame; a bolt
            // spawned with life 0 or less is removed on its first Update.
            if (life <= 0) { Destroy(gameObject); return; }

            transform.position += dir * speed * dt;

            var rm = RunManager.I;
            if (rm == null) return;

            var list = rm.Enemies;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e == null || _hit.Contains(e)) continue;
                Vector3 d = e.transform.position - transform.position;
                // Height is ignored, so overlap is a circle test on XZ using the enemy radius plus
                // 0.3 of padding for the bolt.
                d.y = 0;
                float rr = e.radius + 0.3f;
                if (d.sqrMagnitude <= rr * rr)
                {
                    float dmgHit = damage;
                    bool crit = false;
                    var pc = PlayerController.I;
                    if (pc != null && pc.CritChance > 0f && Random.value < pc.CritChance)
                    {
                        crit = true; dmgHit *= pc.CritMult;
                        Fx.Flash(transform.position, new Color(1f, 0.85f, 0.45f), 2.2f, 0.14f, 3f);
                    }
                    // The position is read before TakeDamage, so the chain starts where the enemy
                    // stood when hit, whatever TakeDamage does to it.
                    var hitAt = e.transform.position;
                    e.TakeDamage(dmgHit, crit);
                    _hit.Add(e);
                    SoundManager.PlayHit();

                    // chain lightning: jump to the nearest other living enemies, from killing blows too
                    if (pc != null && pc.ChainTargets > 0)
                        Chain(hitAt, dmgHit * pc.ChainMult, pc.ChainTargets, e);

                    // With pierce 2 the bolt damages three enemies: the first two hits drop pierce
                    // to 1 and then 0, and the third destroys it. The break is needed because
                    // Destroy is deferred, so the loop would otherwise keep hitting enemies this
                    // frame.
                    if (pierce <= 0)
                    {
                        Fx.Flash(transform.position, new Color(0.55f, 0.95f, 1f), 1.1f, 0.11f, 2.4f);
                        Destroy(gameObject);
                        break;
                    }
                    pierce--;
                }
            }
        }

        /// <summary>
        /// Hops up to count times, each from the last hit's position to the nearest enemy within 8
        /// units that still has hp and is not the one just hit; it stops early when none qualifies.
        /// Chain hits never crit, but dmg already carries any crit multiplier from the first hit.
        /// </summary>
        void Chain(Vector3 from, float dmg, int count, Enemy source)
        {
            var rm = RunManager.I;
            if (rm == null) return;
            var list = rm.Enemies;
            Enemy prev = source;
            for (int c = 0; c < count; c++)
            {
                Enemy best = null; float bestSq = 8f * 8f;
                for (int i = 0; i < list.Count; i++)
                {
                    var e = list[i];
                    if (e == null || e == prev || e.hp <= 0) continue;
                    Vector3 d = e.transform.position - from; d.y = 0;
                    float sq = d.sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = e; }
                }
                if (best == null) break;
                var at = best.transform.position;
                best.TakeDamage(dmg, false);
                Fx.Flash(at, new Color(0.55f, 0.92f, 1f), 1.7f, 0.12f, 2.5f);
                from = at; prev = best;
            }
        }
    }
}
