/*
 * Provides glow particle effects built from camera-facing quads. Burst scatters many randomized
 * particles outward, Flash places one motionless particle, and both go through Spawn. Spawn
 * requires GameBootstrap for the glow material and attaches an FxParticle. Each particle then
 * moves under exponential drag, shrinks as its life runs out, and destroys itself.
 */
using UnityEngine;

namespace Voidforged
{
    /// <summary>A single self contained VFX particle: flies, shrinks, dies.</summary>
    public class FxParticle : MonoBehaviour
    {
        public Vector3 vel;
        public float life = 0.4f;
        public float maxLife = 0.4f;
        public float drag = 2.4f;
        public float gravity = 0f;

        /// <summary>
        /// Awake runs inside AddComponent, after Spawn has set localScale, so this captures the
        /// spawn size.
        /// </summary>
        Vector3 _size;
        /// <summary>
        /// The camera is cached once in a static field and shared by all particles, which copy its
        /// rotation to billboard.
        /// </summary>
        static Camera _cam;

        void Awake() { _size = transform.localScale; }

        void Update()
        {
            // Unscaled time lets effects finish while the game is paused or slowed.
            float dt = Time.unscaledDeltaTime;
            life -= dt;
            if (life <= 0f) { Destroy(gameObject); return; }

            if (_cam == null && GameBootstrap.I != null) _cam = GameBootstrap.I.Cam;
            if (_cam != null) transform.rotation = _cam.transform.rotation;

            transform.position += vel * dt;
            // Exponential decay is frame-rate independent. With drag 3.2, speed falls to about 4%
            // after one second.
            vel *= Mathf.Exp(-drag * dt);
            if (gravity != 0f) vel.y -= gravity * dt;

            // k goes from 1 down to 0 over the particle's life, so the scale shrinks from full
            // size to 35%.
            float k = Mathf.Clamp01(life / Mathf.Max(0.0001f, maxLife));
            transform.localScale = _size * (0.35f + k * 0.65f);
        }
    }

    public static class Fx
    {
        /// <summary>Radial glowing burst (hit sparks / pickup motes / death chunks).</summary>
        public static void Burst(Vector3 pos, Color color, int count, float speed,
                                 float size, float life, float intensity = 1.4f)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = Random.insideUnitSphere;
                // Flattening Y before normalizing keeps the spread mostly horizontal. The fallback
                // avoids normalizing a near-zero vector.
                dir.y *= 0.45f;                               // mostly radial, slight lift
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
                dir.Normalize();
                Spawn(pos + dir * Random.Range(0.05f, 0.35f),
                      dir * speed * Random.Range(0.55f, 1.45f),
                      color,
                      size * Random.Range(0.6f, 1.35f),
                      life * Random.Range(0.6f, 1.3f),
                      intensity * Random.Range(0.7f, 1.2f),
                      drag: 3.2f);
            }
        }

        /// <summary>A single stationary glowing flash (weapon fire, projectile impact, strike shock).</summary>
        public static void Flash(Vector3 pos, Color color, float size, float life, float intensity = 2.2f)
        {
            // With zero velocity, drag has no effect, so the flash just shrinks in place.
            Spawn(pos, Vector3.zero, color, size, life, intensity, drag: 6f);
        }

        static void Spawn(Vector3 pos, Vector3 vel, Color color, float size, float life, float intensity, float drag)
        {
            // Without a GameBootstrap nothing is spawned, so effects silently do nothing.
            if (GameBootstrap.I == null) return;
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Fx";
            GameBootstrap.KillCollider(go);
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * size;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = GameBootstrap.I.GlowMaterial(color, intensity);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var fx = go.AddComponent<FxParticle>();
            fx.vel = vel;
            fx.life = life;
            fx.maxLife = life;
            fx.drag = drag;
            // Both public paths produce particles without gravity.
            fx.gravity = 0f;
        }
    }
}
