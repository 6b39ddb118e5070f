/*
 * Spawns and drives green enemy bolts that fly in a straight line, face their travel direction and
 * hit the player by flat XZ distance. Spawn builds the visuals, a shared sphere core plus a
 * pulsing glow in the given tint, then configures the component. Update moves the bolt, expires
 * it, or damages the player and flashes.
 */
using UnityEngine;

namespace Voidforged
{
    /// <summary>A hostile green enemy bolt. Destroys on hitting the player or expiring.</summary>
    public class EnemyBolt : MonoBehaviour
    {
        public Vector3 dir = Vector3.forward;
        public float speed = 11f;
        public float damage = 9f;
        public float life = 5f;

        static Material _mat;

        public static EnemyBolt Spawn(Vector3 pos, Vector3 dir, float speed, float damage, float life, Color tint)
        {
            // One material is created lazily and shared by every bolt, so the core colour is fixed
            // and only the glow uses tint.
            if (_mat == null) _mat = GameBootstrap.MakeMat(new Color(0.55f, 1f, 0.5f), 2.4f, 0.1f, 0.3f);
            var go = new GameObject("EnemyBolt");
            go.transform.position = pos;

            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "Core";
            GameBootstrap.KillCollider(core);
            core.transform.SetParent(go.transform, false);
            core.transform.localScale = Vector3.one * 0.42f;
            var mr = core.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var glow = GlowSprite.Attach(go.transform, Vector3.zero, tint, 2.2f, 1.2f);
            glow.pulseAmount = 0.18f;
            glow.pulseSpeed = 9f;

            var b = go.AddComponent<EnemyBolt>();
            // A near-zero direction falls back to forward, so movement and LookRotation always get
            // a unit vector.
            b.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            b.speed = speed;
            b.damage = damage;
            b.life = life;
            return b;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            transform.position += dir * (speed * dt);
            transform.rotation = Quaternion.LookRotation(dir);

            life -= dt;
            // Expiry is checked before the hit test, so a bolt past its life never deals damage.
            if (life <= 0f) { Destroy(gameObject); return; }

            var p = PlayerController.I;
            if (p == null) return;

            // Height is dropped for the hit test. A bolt at (1,2,0) and a player at (1.5,0,0.5)
            // are about 0.71 apart, under 0.85, so it hits.
            Vector3 a = new Vector3(transform.position.x, 0f, transform.position.z);
            Vector3 b = new Vector3(p.transform.position.x, 0f, p.transform.position.z);
            if (Vector3.Distance(a, b) < 0.85f)
            {
                p.TakeDamage(damage);
                Fx.Flash(transform.position, new Color(0.6f, 1f, 0.5f), 1.6f, 0.16f, 2.2f);
                Destroy(gameObject);
            }
        }
    }
}
