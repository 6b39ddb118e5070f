using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Voidforged
{
    /// <summary>
    /// Starts the game: there are no scene files, so at launch it reads the QA switches and, on
    /// every scene load (Restart's reload included), builds the arena, light, camera, ship, pad,
    /// run manager and HUD in code, then deploys or opens the hangar.
    /// </summary>
    public class GameBootstrap : MonoBehaviour
    {
        public static GameBootstrap I;
        public static ArenaGrid Arena;

        public Material MatProjectile;
        public Material MatLoot;
        public Camera Cam;
        public ExtractionZone Extraction;

        // Above and behind the ship, looking down at it.
        static readonly Vector3 CamOffset = new Vector3(0f, 21f, -13f);
        float _shake;
        /// <summary>Glow materials are assets that outlive reloads, so one per colour and intensity
        /// (rounded) is kept for every caller.</summary>
        static readonly Dictionary<(int, int, int, int, int), Material> _glow = new Dictionary<(int, int, int, int, int), Material>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Launch()
        {
            var args = System.Environment.GetCommandLineArgs();
            System.Func<string, bool> on = name => System.Array.IndexOf(args, name) >= 0;
            RunManager.AutoDeploy = on("-vfautodeploy");
            RunManager.AutoPick = on("-vfautopick");
            RunManager.GrantAll = on("-vfgrantall");
            RunManager.PerfLog = on("-vfperf");
            RunManager.GodMode = on("-vfgod");
            RunManager.Stress = on("-vfstress");
            RunManager.AutoAim = on("-vfautoaim");
            SceneManager.sceneLoaded += (scene, mode) => new GameObject("GameBootstrap").AddComponent<GameBootstrap>();
        }

        void Awake()
        {
            I = this;
            Arena = new ArenaGrid();
            MatProjectile = MakeMat(new Color(0.45f, 0.95f, 1f), 2.2f, 0f, 0.3f);
            MatLoot = MakeMat(new Color(1f, 0.78f, 0.3f), 1.4f, 0.6f, 0.7f);

            var floorMat = MakeMat(new Color(0.07f, 0.08f, 0.1f), 0f, 0.2f, 0.35f);
            var wallMat = MakeMat(new Color(0.16f, 0.19f, 0.24f), 0.15f, 0.3f, 0.4f);
            Block("Floor", Vector3.down * 0.1f, new Vector3(Arena.Width * ArenaGrid.Cell, 0.2f, Arena.Height * ArenaGrid.Cell), floorMat);
            for (int i = 0; i < Arena.Width; i++)
                for (int j = 0; j < Arena.Height; j++)
                    if (Arena.Wall(i, j))
                        Block("Wall", Arena.Centre(i, j) + Vector3.up * 1.2f, new Vector3(ArenaGrid.Cell, 2.4f, ArenaGrid.Cell), wallMat);

            var sun = new GameObject("Light").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.1f;
            sun.transform.rotation = Quaternion.Euler(52f, -30f, 0f);

            Cam = new GameObject("Camera").AddComponent<Camera>();
            Cam.fieldOfView = 55f;
            Cam.backgroundColor = new Color(0.01f, 0.015f, 0.025f);
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.transform.rotation = Quaternion.LookRotation(-CamOffset);

            var ship = new GameObject("Ship");
            ship.transform.position = Arena.PlayerSpawn + Vector3.up * 0.95f;
            Block("Hull", Vector3.zero, new Vector3(0.9f, 0.35f, 1.3f), MakeMat(new Color(0.55f, 0.62f, 0.7f), 0f, 0.7f, 0.6f)).transform.SetParent(ship.transform, false);
            var core = Block("Core", Vector3.zero, Vector3.one * 0.34f, MakeMat(new Color(0.35f, 0.95f, 1f), 2.5f, 0f, 0.5f), PrimitiveType.Sphere);
            core.transform.SetParent(ship.transform, false);
            core.transform.localPosition = new Vector3(0f, 0.25f, 0f);
            GlowSprite.Attach(ship.transform, Vector3.zero, new Color(0.35f, 0.95f, 1f), 2.6f, 1f);
            ship.AddComponent<PlayerController>();

            var pad = new GameObject("ExtractionPad");
            pad.transform.position = Arena.PadSpawn;
            Extraction = pad.AddComponent<ExtractionZone>();
            var disc = Block("PadDisc", Vector3.zero, new Vector3(Extraction.radius * 2f, 0.04f, Extraction.radius * 2f), MakeMat(new Color(0.2f, 0.75f, 0.85f), 0.8f, 0.4f, 0.6f), PrimitiveType.Cylinder);
            disc.transform.SetParent(pad.transform, false);

            var rm = new GameObject("RunManager").AddComponent<RunManager>();
            new GameObject("HUD").AddComponent<GameHUD>();
            // Place the camera now, so the first frame's aim already casts from it.
            LateUpdate();
            // As the DEPLOY button does: begin the run, then reset the ship for it.
            if (RunManager.AutoDeploy) { rm.BeginRun(); PlayerController.I.ResetForRun(); }
            else rm.EnterHangar();
        }

        GameObject Block(string name, Vector3 at, Vector3 size, Material mat, PrimitiveType type = PrimitiveType.Cube)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            KillCollider(go);
            go.transform.position = at;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        void LateUpdate()
        {
            // The camera sits exactly over the ship, so a mouse resting at the screen's centre
            // points at the ship and gives no aim of its own.
            var pc = PlayerController.I;
            Vector3 at = (pc != null ? pc.transform.position : Arena.PlayerSpawn) + CamOffset;
            _shake = Mathf.Max(0f, _shake - Time.unscaledDeltaTime * 2.5f);
            if (_shake > 0f) at += Random.insideUnitSphere * (_shake * 0.4f);
            Cam.transform.position = at;
        }

        public void Shake(float amount) { _shake = Mathf.Min(1.5f, Mathf.Max(_shake, amount)); }

        public static Material MakeMat(Color color, float emission, float metallic, float smoothness)
        {
            var m = new Material(Shader.Find("Standard"));
            m.color = color;
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Glossiness", smoothness);
            if (emission > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", color * emission); }
            return m;
        }

        /// <summary>The game does its own hit tests, so primitives lose their colliders.</summary>
        public static void KillCollider(GameObject go)
        {
            var c = go.GetComponent<Collider>();
            if (c != null) Destroy(c);
        }

        /// <summary>A soft additive glow of that colour and intensity.</summary>
        public Material GlowMaterial(Color color, float intensity)
        {
            var key = (Mathf.RoundToInt(color.r * 40f), Mathf.RoundToInt(color.g * 40f), Mathf.RoundToInt(color.b * 40f),
                Mathf.RoundToInt(color.a * 20f), Mathf.RoundToInt(intensity * 10f));
            Material m;
            if (_glow.TryGetValue(key, out m) && m != null) return m;
            m = new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
            m.SetColor("_TintColor", color * (intensity * 0.5f));
            m.renderQueue = 3100;
            _glow[key] = m;
            return m;
        }
    }

    /// <summary>Meshes built in code.</summary>
    public static class VfMesh
    {
        /// <summary>A flat ring in the XZ plane between the two radii, facing up.</summary>
        public static Mesh Ring(int segments, float inner, float outer)
        {
            var v = new Vector3[segments * 2];
            var t = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v[i * 2] = d * inner; v[i * 2 + 1] = d * outer;
                int n = (i + 1) % segments;
                t[i * 6] = i * 2; t[i * 6 + 1] = n * 2; t[i * 6 + 2] = i * 2 + 1;
                t[i * 6 + 3] = i * 2 + 1; t[i * 6 + 4] = n * 2; t[i * 6 + 5] = n * 2 + 1;
            }
            var m = new Mesh();
            m.name = "Ring";
            m.vertices = v;
            m.triangles = t;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>A glowing ground ring that warns of a blast or a breach, pulses, and removes itself.</summary>
    public class Telegraph : MonoBehaviour
    {
        static Mesh _ring;
        float _age, _duration;
        Vector3 _size;

        public static void Show(Vector3 at, float radius, Color color, float duration)
        {
            if (_ring == null) _ring = VfMesh.Ring(40, 0.86f, 1f);
            var go = new GameObject("Telegraph");
            go.transform.position = new Vector3(at.x, 0.06f, at.z);
            go.transform.localScale = new Vector3(radius, 1f, radius);
            go.AddComponent<MeshFilter>().sharedMesh = _ring;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GameBootstrap.I.GlowMaterial(color, 2f);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var t = go.AddComponent<Telegraph>();
            t._duration = duration;
            t._size = go.transform.localScale;
        }

        void Update()
        {
            // Scaled time, so a warning holds through a level-up pause along with what it warns of.
            _age += Time.deltaTime;
            if (_age >= _duration) { Destroy(gameObject); return; }
            transform.localScale = _size * (1f + Mathf.Sin(_age * 20f) * 0.06f);
        }
    }
}
