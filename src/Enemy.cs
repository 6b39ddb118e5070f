using UnityEngine;
using UnityEngine.Rendering;

namespace Voidforged
{
    /// <summary>
    /// One member of the swarm: follows the arena's flow field to the ship (straight at it once in
    /// sight), in scaled time, and hurts it by contact, bolts or a blast as its kind does.
    /// </summary>
    public class Enemy : MonoBehaviour
    {
        public enum Kind { Chaser, Spitter, Bomber, Flayer, Brute, Warden }

        // hp, speed, radius, contact damage, xp, chaos, loot: a row per Kind, in its order.
        static readonly float[][] Stats =
        {
            new[] { 14f, 4.2f, 0.55f, 4f, 1f, 1f, 1.5f },
            new[] { 16f, 3.2f, 0.6f, 3f, 2f, 2f, 2.5f },
            new[] { 12f, 5.0f, 0.55f, 0f, 2f, 2f, 2f },
            new[] { 20f, 5.4f, 0.6f, 6f, 3f, 3f, 3f },
            new[] { 45f, 2.6f, 0.9f, 8f, 3f, 3f, 4f },
            new[] { 900f, 2.4f, 1.8f, 25f, 40f, 0f, 30f },
        };
        static readonly Color[] Colors =
        {
            new Color(1f, 0.3f, 0.35f), new Color(0.45f, 1f, 0.45f), new Color(1f, 0.55f, 0.15f),
            new Color(0.85f, 0.3f, 1f), new Color(0.8f, 0.25f, 0.2f), new Color(1f, 0.2f, 0.25f),
        };
        static readonly PrimitiveType[] Shapes =
        {
            PrimitiveType.Sphere, PrimitiveType.Capsule, PrimitiveType.Sphere, PrimitiveType.Cube, PrimitiveType.Cube, PrimitiveType.Cube,
        };
        static readonly Material[] _mats = new Material[6];

        const float SpitterRange = 14f, SpitterKeepOff = 9f, BomberTrigger = 2.2f, BomberFuse = 0.6f, BomberBlast = 2.8f, BomberDamage = 22f;

        public Kind kind;
        public float hp;
        public float radius;
        public float xpValue;
        public float chaosValue;
        public float lootValue;

        float _speed, _contactDamage, _hitCooldown, _shotTimer, _fuse = -1f;
        bool _elite;
        Color _tint;

        public static Enemy Create(Kind kind, Vector3 pos, float hpScale, Transform parent, bool elite)
        {
            int k = (int)kind;
            float[] s = Stats[k];
            var go = new GameObject("Enemy_" + kind);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var e = go.AddComponent<Enemy>();
            e.kind = kind; e._elite = elite; e._tint = Colors[k];
            // Elites: hp x2.5, size x1.35, xp and loot x3, chaos x2.
            e.hp = s[0] * hpScale * (elite ? 2.5f : 1f);
            e._speed = s[1];
            e.radius = s[2] * (elite ? 1.35f : 1f);
            e._contactDamage = s[3];
            e.xpValue = s[4] * (elite ? 3f : 1f);
            e.chaosValue = s[5] * (elite ? 2f : 1f);
            e.lootValue = s[6] * (elite ? 3f : 1f);
            e._shotTimer = kind == Kind.Warden ? 3.5f : 2.2f;

            var body = GameObject.CreatePrimitive(Shapes[k]);
            body.name = "Body";
            GameBootstrap.KillCollider(body);
            body.transform.SetParent(go.transform, false);
            body.transform.localPosition = new Vector3(0f, e.radius, 0f);
            body.transform.localScale = Vector3.one * (e.radius * 2f);
            if (_mats[k] == null) _mats[k] = GameBootstrap.MakeMat(Colors[k], 0.7f, 0.2f, 0.4f);
            var mr = body.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _mats[k];
            mr.shadowCastingMode = ShadowCastingMode.On;
            GlowSprite.Attach(go.transform, new Vector3(0f, e.radius, 0f), elite ? new Color(1f, 0.8f, 0.2f) : Colors[k], e.radius * (elite ? 4.5f : 3f), elite ? 1.6f : 1f);
            return e;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            var rm = RunManager.I;
            var pc = PlayerController.I;
            if (dt <= 0f || hp <= 0f || rm == null || !rm.IsRunning || pc == null) return;
            _hitCooldown -= dt;
            _shotTimer -= dt;
            Vector3 to = pc.transform.position - transform.position; to.y = 0f;
            float dist = to.magnitude;
            // Touching the ship's 0.55 hull.
            float reach = radius + 0.55f;
            var arena = GameBootstrap.Arena;
            bool sight = arena.LineOfSight(transform.position, pc.transform.position);

            if (kind == Kind.Bomber && (_fuse >= 0f || dist < BomberTrigger))
            {
                // Near the ship the Bomber stops, shows its blast ring, then goes off.
                if (_fuse < 0f) { _fuse = BomberFuse; Telegraph.Show(transform.position, BomberBlast, _tint, BomberFuse); }
                _fuse -= dt;
                if (_fuse <= 0f) Blast(pc, dist);
                return;
            }

            Vector3 dir = sight ? Vector3.zero : arena.FlowDir(transform.position);
            // Straight at the ship in sight, or where the flow field has no way.
            if (dir == Vector3.zero && dist > 0.001f) dir = to / dist;
            if (kind == Kind.Spitter && sight && dist < SpitterKeepOff)
                // Holds about 9 units off, backing away when crowded.
                dir = dist < SpitterKeepOff - 1.5f ? -to / Mathf.Max(0.001f, dist) : Vector3.zero;

            Vector3 step = dir * _speed * dt;
            // In sight, a body stops at the hull rather than pushing into the ship.
            if (sight && dist - reach < _speed * dt) step = dir * Mathf.Max(0f, dist - reach);
            // Bodies wider than a lane collide as if 0.9 wide, so the Warden and elite Brutes fit
            // the 2-unit gaps the flow field sends them through.
            float r = Mathf.Min(radius, 0.9f);
            transform.position = arena.Move(transform.position, step, r);
            if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir);

            if (_contactDamage > 0f && dist <= reach + 0.05f && _hitCooldown <= 0f)
            {
                pc.TakeDamage(_contactDamage);
                _hitCooldown = 0.7f;
            }
            if (kind == Kind.Spitter && _shotTimer <= 0f && sight && dist <= SpitterRange)
            {
                _shotTimer = 2.2f;
                EnemyBolt.Spawn(transform.position + to / dist * radius + Vector3.up * 0.95f, to, 11f, 9f, 5f, _tint);
            }
            if (kind == Kind.Warden && _shotTimer <= 0f)
            {
                _shotTimer = 3.5f;
                for (int i = 0; i < 12; i++)
                {
                    Vector3 d = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                    EnemyBolt.Spawn(transform.position + d * radius + Vector3.up * 0.95f, d, 11f, 9f, 5f, _tint);
                }
            }
        }

        /// <summary>The Bomber's end: damage within the blast radius, then gone without a kill or loot.</summary>
        void Blast(PlayerController pc, float dist)
        {
            if (dist <= BomberBlast) pc.TakeDamage(BomberDamage);
            Fx.Burst(transform.position + Vector3.up * 0.5f, _tint, 16, 10f, 0.9f, 0.4f, 2.2f);
            Fx.Flash(transform.position, new Color(1f, 0.7f, 0.3f), BomberBlast * 2f, 0.22f, 2.4f);
            GameBootstrap.I.Shake(0.35f);
            SoundManager.PlayBoom();
            hp = 0f;
            Destroy(gameObject);
        }

        public void TakeDamage(float amount, bool crit)
        {
            if (hp <= 0f) return;
            hp -= amount;
            if (hp > 0f) return;
            hp = 0f;
            // The manager reads the position while the transform still stands.
            if (RunManager.I != null) RunManager.I.OnEnemyKilled(this);
            bool big = kind == Kind.Warden;
            Fx.Burst(transform.position + Vector3.up * radius, _elite ? new Color(1f, 0.8f, 0.2f) : _tint, big ? 40 : 10, big ? 14f : 8f, big ? 1.4f : 0.6f, 0.45f);
            SoundManager.PlayKill(big);
            Destroy(gameObject);
        }
    }

    /// <summary>ORBITAL SENTRY: a small drone that circles the ship and fires bolts at the nearest enemy in range.</summary>
    public class Drone : MonoBehaviour
    {
        const float Orbit = 2.2f, Reach = 14f, Interval = 0.7f;
        float _angle, _fireTimer;

        public static void Spawn()
        {
            var go = new GameObject("Drone");
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            body.name = "Body";
            GameBootstrap.KillCollider(body);
            body.transform.SetParent(go.transform, false);
            body.transform.localScale = Vector3.one * 0.4f;
            body.GetComponent<MeshRenderer>().sharedMaterial = GameBootstrap.I.MatProjectile;
            GlowSprite.Attach(go.transform, Vector3.zero, new Color(0.45f, 0.95f, 1f), 1.4f, 1.2f);
            go.AddComponent<Drone>();
        }

        void Update()
        {
            var pc = PlayerController.I;
            var rm = RunManager.I;
            if (pc == null || rm == null || !rm.IsRunning) return;
            float dt = Time.deltaTime;
            _angle += 150f * dt;
            transform.position = pc.transform.position + Quaternion.Euler(0f, _angle, 0f) * new Vector3(Orbit, 0.4f, 0f);
            _fireTimer -= dt;
            if (_fireTimer > 0f) return;
            var target = pc.NearestEnemy(Reach);
            if (target == null) return;
            _fireTimer = Interval;
            Vector3 d = target.transform.position - transform.position; d.y = 0f;
            Projectile.Spawn(transform.position, d, pc.ProjSpeed, pc.Damage * 0.6f, 0.55f + Reach / Mathf.Max(1f, pc.ProjSpeed), 0, 0.22f);
        }
    }
}
