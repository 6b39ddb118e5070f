/*
 * Runs one game session as a singleton state machine over the Hangar, Running, LevelUp, Extracted
 * and Dead states. While Running, Update advances run time, refreshes the arena flow field toward
 * the player, spawns enemy waves, checks for a level-up and prunes destroyed entities from the
 * shared lists that Projectile and others read. Each enemy kill comes back through OnEnemyKilled,
 * which adds kills, chaos and XP, drops loot orbs, may trigger explosions and brings in the Warden
 * once chaos reaches 80. A level-up freezes game time until Choose applies a card; extraction or
 * death freezes it again and banks salvage into Meta.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Voidforged
{
    public class RunManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; other scripts reach the manager through it and check it for null.
        /// </summary>
        public static RunManager I;

        // ---- run state ----
        public RunState State;   // BeginRun sets Running; the hangar sets Hangar
        public float RunTime;
        public float Chaos;
        public float SalvageCarried;
        public int Kills;

        // ---- leveling ----
        public int Level = 1;
        public float Xp;
        public float XpNext = 6f;
        /// <summary>
        /// Starts far in the past so CanChoose is true before any level-up; it reads unscaled time
        /// because game time is frozen while the offer is shown, and gives a half-second key
        /// lockout.
        /// </summary>
        public float LevelUpShownAt = -99f;
        public bool CanChoose { get { return Time.unscaledTime - LevelUpShownAt >= 0.5f; } }

        // ---- spawning ----
        public const int MaxEnemies = 280;
        Transform _entityRoot;
        float _spawnTimer;
        /// <summary>
        /// Counts down in game time so the flow field is rebuilt at most every 0.2 seconds.
        /// </summary>
        float _flowTimer;
        bool _seenElite;

        // ---- boss ----
        public bool WardenSpawned;
        public int ChosenUpgrades;

        // ---- state ----
        public bool IsRunning { get { return State == RunState.Running; } }

        // ---- meta / QoL ----
        public float SalvageMultiplier = 1f;

        // ---- meta progression ----
        public int TotalSalvage;
        public int BestRunSalvage;
        public int Runs;
        public float DeathRetain;          // 0..1 fraction kept on death
        public static bool AutoDeploy;     // hangar auto-launch (QA)
        public static bool AutoPick;       // headless upgrade picking (QA)
        public static bool GrantAll;       // dev: grant every upgrade at run start
        public static bool PerfLog;        // periodic FPS + population logging (runtime QA)
        public static bool GodMode;        // tankiness/invincibility for QA
        public static bool Stress;        // faster spawns, triple waves
        public static bool AutoAim;       // auto-targeting for combat QA
        /// <summary>
        /// Held true only while Explode deals damage, so kills that happen inside it skip the
        /// explosion step of OnEnemyKilled.
        /// </summary>
        bool _inExplosion;                  // reentrancy guard for chain deaths
        int _perfFrames;
        float _perfTime;
        /// <summary>
        /// Once set, later BeginRun calls on this instance skip Meta.ApplyForge.
        /// </summary>
        public bool ForgeApplied;          // forge applied at most once per manager

        // ---- end screen ----
        public float FinalTime;
        public float FinalSalvage;
        public int FinalKills;
        public int FinalLevel;

        // ---- containers ----
        public readonly List<Enemy> Enemies = new List<Enemy>();
        public readonly List<Projectile> Projectiles = new List<Projectile>();
        public readonly List<LootOrb> Orbs = new List<LootOrb>();
        public readonly List<UpgradeOption> Offer = new List<UpgradeOption>();

        readonly HashSet<Enemy.Kind> _seenKinds = new HashSet<Enemy.Kind>();

        const string Prefix = "vf_";

        /// <summary>
        /// Persistent totals are copied from Meta here, before any Start runs, so the hangar shows
        /// real values on its first frame.
        /// </summary>
        void Awake()
        {
            I = this;
            // meta state loads here so the hangar reads real values before any Start()
            TotalSalvage = Meta.Total;
            BestRunSalvage = Meta.Best;
            Runs = Meta.Runs;
            _entityRoot = new GameObject("Entities").transform;
        }

        /// <summary>Start a run from the hangar: reset run state, rebuild the arena flow field and apply the forge.</summary>
        public void BeginRun()
        {
            Trace.Log("RUN start level=" + Level);
            State = RunState.Running;
            Time.timeScale = 1f;
            RunTime = 0f; Chaos = 0f; SalvageCarried = 0f;
            Kills = 0; Level = 1; Xp = 0f; XpNext = 6f;
            WardenSpawned = false;
            ChosenUpgrades = 0;
            // The first spawn wave comes after 0.7 seconds of game time.
            _spawnTimer = 0.7f;
            _seenKinds.Clear();
            _seenElite = false;
            var arena = GameBootstrap.Arena;
            if (arena != null)
            {
                // The flow field is built toward the player's current position, or the arena's
                // spawn point when no player exists yet.
                var spawn = PlayerController.I != null ? PlayerController.I.transform.position : arena.PlayerSpawn;
                arena.RebuildFlow(spawn);
                arena.WriteDump(System.IO.Path.Combine(Application.persistentDataPath, "vf-arena.txt"), spawn);
                Trace.Log("ARENA name=" + arena.Name + " walkable=" + arena.WalkableCells()
                    + " reachable=" + arena.ReachableCells()
                    + " spawn=" + arena.PlayerSpawn.x.ToString("0.0") + "," + arena.PlayerSpawn.z.ToString("0.0")
                    + " pad=" + arena.PadSpawn.x.ToString("0.0") + "," + arena.PadSpawn.z.ToString("0.0"));
            }
            // The run count is raised and saved at launch, so a run counts even if it never
            // reaches extraction or death.
            Runs++;
            Meta.Runs = Runs;
            TotalSalvage = Meta.Total;
            DeathRetain = 0f;
            // forge bonuses apply once, after the reset
            if (!ForgeApplied)
            {
                Meta.ApplyForge(PlayerController.I, this);
                ForgeApplied = true;
            }
            // Each UpgradeId value is applied once, on top of whatever the forge step gave.
            if (GrantAll && PlayerController.I != null)
            {
                foreach (UpgradeId id in System.Enum.GetValues(typeof(UpgradeId)))
                {
                    PlayerController.I.ApplyUpgrade(id, out _);
                }
            }
        }

        /// <summary>Return to the garage: run over, time running, fresh salvage totals.</summary>
        public void EnterHangar()
        {
            // Time scale is restored because the Extracted, Dead and LevelUp states leave it at 0.
            State = RunState.Hangar;
            Time.timeScale = 1f;
            TotalSalvage = Meta.Total;
            BestRunSalvage = Meta.Best;
            Offer.Clear();
            Debug.Log("[VOIDFORGED] Hangar entered — banked salvage " + Meta.Total + ", runs " + Meta.Runs);
        }

        float _pulse;
        public float Pulse { get { return _pulse; } }

        void Update()
        {
            // Unscaled time keeps the pulse and the perf log ticking while the game is paused;
            // RunTime uses scaled time so it stops during a level-up or after the run ends.
            float dt = Time.unscaledDeltaTime;
            _pulse += dt;
            if (Input.GetKeyDown(KeyCode.M)) SoundManager.ToggleMute();
            if (PerfLog)
            {
                _perfFrames++; _perfTime += dt;
                // Every 5 seconds the log gives average FPS as frames over elapsed time, then both
                // counters start again.
                if (_perfTime >= 5f)
                {
                    Debug.Log("[PERF] t=" + RunTime.ToString("0") + "s fps=" + (_perfFrames / _perfTime).ToString("0.0")
                        + " enemies=" + Enemies.Count + " proj=" + Projectiles.Count + " orbs=" + Orbs.Count);
                    _perfFrames = 0; _perfTime = 0f;
                }
            }

            if (State == RunState.Running)
            {
                RunTime += Time.deltaTime;
                UpdateFlowField();
                UpdateSpawning();
                CheckLevelUp();
                // Pruning runs last so the next frame's readers see lists without destroyed
                // entries.
                Prune();
            }
            else if (State == RunState.LevelUp)
            {
                // Automatic picking skips the input lockout and picks any offered index at random.
                if (AutoPick)                           // headless QA: random picking
                {
                    if (Offer.Count > 0) Choose(Random.Range(0, Offer.Count), "AUTOPICK");
                    return;
                }
                if (!CanChoose) return;                // input lockout window
                if (Input.GetKeyDown(KeyCode.Alpha1)) Choose(0, "KEY-1");
                else if (Input.GetKeyDown(KeyCode.Alpha2)) Choose(1, "KEY-2");
                else if (Input.GetKeyDown(KeyCode.Alpha3)) Choose(2, "KEY-3");
            }
            else if (State == RunState.Extracted || State == RunState.Dead)
            {
                if (Input.GetKeyDown(KeyCode.R))
                {
                    // A static flag keeps its value across the scene reload that Restart starts.
                    AutoDeploy = true;
                    Restart();
                }
            }
        }

        void UpdateFlowField()
        {
            var arena = GameBootstrap.Arena; var pc = PlayerController.I;
            if (arena == null || pc == null) return;
            _flowTimer -= Time.deltaTime;
            if (_flowTimer > 0) return;
            _flowTimer = 0.2f;
            arena.RebuildFlow(pc.transform.position);
        }

        void UpdateSpawning()
        {
            // Spawning pauses while the population is at the 280 cap.
            if (Enemies.Count >= MaxEnemies) return;
            _spawnTimer -= Time.deltaTime;
            if (_spawnTimer > 0) return;
            // The interval shrinks by 0.0028 seconds per second of run time: 1.0 s at the start,
            // 0.72 s at 100 s, reaching the 0.18 s floor near 293 s. Stress mode cuts it to 45
            // percent.
            float interval = Mathf.Max(0.18f, 1.0f - RunTime * 0.0028f);
            _spawnTimer = Stress ? interval * 0.45f : interval;
            // Waves hold one enemy before 50 s, two from 50 s and three from 100 s; Stress triples
            // them to at most nine. Health scales as 1 + t/110, so at 110 s enemies get double
            // health.
            int wave = Mathf.Clamp(1 + Mathf.FloorToInt(RunTime / 50f), 1, 3);
            if (Stress) wave *= 3;
            float hpScale = 1f + RunTime / 110f;
            // The cap is checked again before each spawn, so a wave stops as soon as the list
            // reaches 280.
            for (int i = 0; i < wave && Enemies.Count < MaxEnemies; i++)
                SpawnEnemy(hpScale);
        }

        void SpawnEnemy(float hpScale)
        {
            float t = RunTime;
            // Elite chance grows from 1.5 percent to 10 percent over the first 200 seconds; at 100
            // s it is 5.75 percent.
            bool elite = Random.value < Mathf.Lerp(0.015f, 0.1f, Mathf.Clamp01(t / 200f));
            SpawnKind(PickKind(t), hpScale, elite);
        }

        /// <summary>Introduces later threat types as the run matures.</summary>
        Enemy.Kind PickKind(float t)
        {
            // Each threat kind has a share that ramps over 180 s and is tested in turn against one
            // random roll. At t=90 the ramp is 0.5, so Spitter wins below 0.14, Bomber below 0.25,
            // Flayer below 0.345, Brute below 0.635, and Chaser takes the remaining 36.5 percent.
            // Before 25 s only Brute (26 percent) and Chaser appear.
            float ramp = Mathf.Clamp01(t / 180f);
            float pSpit = t > 25f ? Mathf.Lerp(0.08f, 0.20f, ramp) : 0f;
            float pBomb = t > 45f ? Mathf.Lerp(0.06f, 0.16f, ramp) : 0f;
            float pFlay = t > 75f ? Mathf.Lerp(0.05f, 0.14f, ramp) : 0f;
            float pBrute = Mathf.Lerp(0.26f, 0.32f, ramp);

            float r = Random.value;
            if (r < pSpit) return Enemy.Kind.Spitter;
            r -= pSpit;
            if (r < pBomb) return Enemy.Kind.Bomber;
            r -= pBomb;
            if (r < pFlay) return Enemy.Kind.Flayer;
            r -= pFlay;
            if (r < pBrute) return Enemy.Kind.Brute;
            return Enemy.Kind.Chaser;
        }

        void SpawnKind(Enemy.Kind kind, float hpScale, bool elite = false)
        {
            // HashSet.Add is true only the first time, so each kind is logged once per run;
            // BeginRun clears the set.
            if (_seenKinds.Add(kind))
                Trace.Log("SPAWN first kind=" + kind + " t=" + RunTime.ToString("0.0") + " hp=" + kind);
            if (elite && !_seenElite)
            {
                _seenElite = true;
                Trace.Log("SPAWN first elite kind=" + kind + " t=" + RunTime.ToString("0.0"));
            }
            Vector3 centre = PlayerController.I != null ? PlayerController.I.transform.position : Vector3.zero;
            var arena = GameBootstrap.Arena;
            Vector3 pos;
            if (arena != null)
                pos = arena.PickSpawn(centre, 9, 40);
            else
            {
                // fallback without an arena: random ring around the player
                float ang = Random.value * Mathf.PI * 2f;
                // The fallback ring is 26 to 32 units out, then clamped to a 64-unit square, so
                // near the edge an enemy can land closer than 26.
                float dist = Random.Range(26f, 32f);
                pos = centre + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                pos.x = Mathf.Clamp(pos.x, -32f, 32f);
                pos.z = Mathf.Clamp(pos.z, -32f, 32f);
            }
            pos.y = 0f;
            // Spawn paths are logged only while fewer than three enemies exist.
            if (Enemies.Count < 3 && arena != null)
                Trace.Log("SPAWN at=" + pos.x.ToString("0.0") + "," + pos.z.ToString("0.0") + " path=" + arena.PathCells(pos));
            var e = Enemy.Create(kind, pos, hpScale, _entityRoot, elite);
            Enemies.Add(e);
        }

        /// <summary>The Warden's ground-slam breach: lands 10 to 18 units from the player on a
        /// walkable cell, preferring one in line of sight.</summary>
        void SpawnWarden(float hpScale)
        {
            var pc = PlayerController.I;
            Vector3 centre = pc != null ? pc.transform.position : Vector3.zero;
            var arena = GameBootstrap.Arena;
            if (arena == null) { SpawnKind(Enemy.Kind.Warden, hpScale); return; }
            // Prefer a walkable, line-of-sight cell; falls back to a point ahead of the player
            // when no sampled cell qualifies.
            Vector3 at = centre + Vector3.forward * 14f;
            float bestScore = float.MinValue;
            // Samples are taken 11 to 17 units out, but snapping to a walkable cell can move them,
            // so the snapped distance is checked again against 10 to 18.
            for (int i = 0; i < 60; i++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                float dist = Random.Range(11f, 17f);
                Vector3 cand = centre + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                if (!arena.WalkableAt(cand)) continue;
                Vector3 snapped = arena.NearestWalkable(cand);
                float d = Vector3.Distance(new Vector3(snapped.x, 0, snapped.z), new Vector3(centre.x, 0, centre.z));
                if (d < 10f || d > 18f) continue;
                bool los = arena.LineOfSight(snapped, centre);
                // Line of sight adds 100 and the distance penalty is at most 4, so any visible
                // cell beats any hidden one: a visible cell at 17 scores 97, a hidden cell at
                // exactly 14 scores 0.
                float score = (los ? 100f : 0f) - Mathf.Abs(d - 14f);   // LoS first, then closest to slam ring
                if (score > bestScore) { bestScore = score; at = snapped; }
            }
            Trace.Log("BOSS breach at=" + at.x.ToString("0.0") + "," + at.z.ToString("0.0")
                + " t=" + RunTime.ToString("0.0"));
            // The telegraph, shake and sound all fire in the same call as the spawn; nothing
            // delays the Warden's arrival.
            Telegraph.Show(at, 4.5f, new Color(1f, 0.30f, 0.24f), 0.8f);
            GameBootstrap.I.Shake(0.9f);
            SoundManager.PlayBoom();
            SpawnNear(Enemy.Kind.Warden, at, hpScale);
        }

        /// <summary>Spawn an enemy on the walkable tile nearest to <paramref name="position"/>.</summary>
        public Enemy SpawnNear(Enemy.Kind kind, Vector3 position, float hpScale, bool elite = false)
        {
            var arena = GameBootstrap.Arena;
            // Height is dropped before snapping, and the result is pinned to y 0 whether or not an
            // arena exists.
            Vector3 at = arena != null ? arena.NearestWalkable(new Vector3(position.x, 0, position.z)) : position;
            at.y = 0f;
            var e = Enemy.Create(kind, at, hpScale, _entityRoot, elite);
            Enemies.Add(e);
            return e;
        }

        // ---- callbacks ----
        public void OnEnemyKilled(Enemy e)
        {
            // Kills after extraction or death, or during a level-up pause, add nothing.
            if (State != RunState.Running) return;
            Kills++;
            Chaos += e.chaosValue;
            Xp += e.xpValue;

            var pc = PlayerController.I;
            if (pc != null && pc.LifestealPerKill > 0)
                pc.Heal(pc.LifestealPerKill);

            // Kills caused by an explosion don't trigger further explosions.
            if (pc != null && pc.ExplodeRadius > 0 && !_inExplosion)
                Explode(e.transform.position, pc.ExplodeRadius, pc.ExplodeDamage, e);

            // split salvage across a few orbs
            int n = Mathf.Clamp(Mathf.RoundToInt(e.lootValue), 1, 7);
            float per = e.lootValue / n;
            for (int i = 0; i < n; i++)
            {
                Vector3 jitter = new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f));
                LootOrb.Create(e.transform.position + jitter, per, _entityRoot);
            }

            // A Warden also drops 12 orbs of 6 each, 72 salvage on top of its normal split.
            if (e.kind == Enemy.Kind.Warden)
            {
                GameBootstrap.I.Shake(1.1f);
                for (int i = 0; i < 12; i++)
                {
                    Vector3 jitter = Random.insideUnitSphere * 2.5f; jitter.y = 0;
                    LootOrb.Create(e.transform.position + jitter, 6f, _entityRoot);
                }
            }
            else
            {
                // a small kick per kill
                GameBootstrap.I.Shake(0.07f);
            }

            // Checked after this kill's chaos is added, and only once per run because BeginRun
            // resets WardenSpawned; at 130 s the Warden's health scale is 1.5.
            if (!WardenSpawned && Chaos >= 80f)
            {
                WardenSpawned = true;
                SpawnWarden(1f + RunTime / 260f);
                GameBootstrap.I.Shake(1.2f);
            }
        }

        /// <summary>
        /// Deals flat damage within the radius on the ground plane to every enemy but the one that
        /// died. The loop walks from the end, so enemies appended during it, such as a Warden
        /// spawned by a kill inside, lie past the index and are not hit.
        /// </summary>
        void Explode(Vector3 pos, float radius, float damage, Enemy source)
        {
            _inExplosion = true;
            float r2 = radius * radius;
            for (int i = Enemies.Count - 1; i >= 0; i--)
            {
                var e = Enemies[i];
                if (e == null || e == source) continue;
                Vector3 d = e.transform.position - pos; d.y = 0;
                if (d.sqrMagnitude <= r2) e.TakeDamage(damage, false);
            }
            _inExplosion = false;
            // Burst size follows the radius but never drops below 0.8.
            Fx.Burst(pos, new Color(1f, 0.62f, 0.24f), 13, 9f, Mathf.Max(0.8f, radius * 0.34f), 0.34f, 2.2f);
            Fx.Flash(pos, new Color(1f, 0.72f, 0.32f), radius * 1.7f, 0.2f, 2.4f);
        }

        // ---- leveling / upgrades ----
        void CheckLevelUp()
        {
            // At most one level opens per frame; leftover XP carries over, and if it still covers
            // the next threshold another offer opens on the next Running frame. The next threshold
            // is Round(6 + Level × 5.5): 17 to leave level 2, 28 to leave level 4.
            if (Xp < XpNext) return;
            Xp -= XpNext;
            Level++;
            XpNext = Mathf.Round(6f + Level * 5.5f);
            Offer.Clear();
            Offer.AddRange(RollUpgrades(3));
            State = RunState.LevelUp;
            // A time scale of 0 freezes every system driven by scaled time, such as bolt movement
            // and spawning, until Choose restores it.
            Time.timeScale = 0f;
            LevelUpShownAt = Time.unscaledTime;
            Trace.Log("LEVELUP open lv=" + Level + " offer=" + Offer.Count + " t=" + RunTime.ToString("0.0") + " build=" + (Debug.isDebugBuild ? "DEV" : "RELEASE"));
            SoundManager.PlayLevelUp();
        }

        /// <summary>Build up to <paramref name="n"/> <b>mutually distinct</b> upgrade options for the level-up choice.
        /// Relics only enter the pool once enough salvage is banked. Weighted sampling without
        /// replacement: Common = weight 1, Rare = 0.42, Relic = 0.17; drawn options are removed
        /// so no two cards share an UpgradeId.</summary>
        public List<UpgradeOption> RollUpgrades(int n)
        {
            // The catalogue is rebuilt on every call, so removing picks from the pool never
            // changes later rolls.
            var all = new List<UpgradeOption>
            {
                new UpgradeOption { Id = UpgradeId.Damage,           Glyph = "DMG", Title = "OVERCHARGE CORE",  Desc = "+30% weapon damage",                 Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.FireRate,         Glyph = "ROF", Title = "CYCLER TWEAK",     Desc = "+22% fire rate",                     Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.ExtraProjectile,  Glyph = "SPL", Title = "SPLIT BARREL",     Desc = "+1 projectile (spread)",             Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.MoveSpeed,        Glyph = "SPD", Title = "THRUSTERS",        Desc = "+12% move speed",                    Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.PickupRadius,     Glyph = "MAG", Title = "TRACTOR FIELD",    Desc = "+40% salvage pickup radius",         Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.MaxHealth,        Glyph = "HUL", Title = "PLATE WELD",       Desc = "+25 max hull, fully repaired",       Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.Pierce,           Glyph = "PEN", Title = "PIERCE ROUNDS",    Desc = "+1 projectile pierce",               Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.ProjSpeed,        Glyph = "VEL", Title = "COIL ACCELERATOR", Desc = "+18% bolt speed & range",            Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.DashCooldown,     Glyph = "DSH", Title = "PHASE CAPACITOR",  Desc = "-22% dash cooldown",                 Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.Magnetism,        Glyph = "AUT", Title = "SALVAGE DRONE",    Desc = "+18% salvage value",                 Rarity = Rarity.Common },
                new UpgradeOption { Id = UpgradeId.CritMatrix,       Glyph = "CRT", Title = "CRIT MATRIX",      Desc = "+15% crit chance, crits hit 2.4x",   Rarity = Rarity.Rare },
                new UpgradeOption { Id = UpgradeId.Overclock,        Glyph = "OVC", Title = "OVERCLOCK",        Desc = "fire rate rises as hull falls",      Rarity = Rarity.Rare },
                new UpgradeOption { Id = UpgradeId.ExplosiveRounds,  Glyph = "XPL", Title = "EXPLOSIVE ROUNDS", Desc = "kills detonate for area damage",     Rarity = Rarity.Rare },
                new UpgradeOption { Id = UpgradeId.ChainLightning,   Glyph = "ARC", Title = "CHAIN LIGHTNING",  Desc = "shots arc to 3 nearby foes",         Rarity = Rarity.Relic },
                new UpgradeOption { Id = UpgradeId.VampiricPlating,  Glyph = "VMP", Title = "VAMPIRIC PLATING", Desc = "repair 1 hull per kill",              Rarity = Rarity.Relic },
                new UpgradeOption { Id = UpgradeId.OrbitalSentry,    Glyph = "SAT", Title = "ORBITAL SENTRY",   Desc = "a drone fights alongside you",       Rarity = Rarity.Relic },
            };

            // filter by unlock
            var pool = new List<UpgradeOption>();
            for (int i = 0; i < all.Count; i++)
            {
                int unlockAt = RelicUnlockAt(all[i].Id);
                // A zero threshold means always offered; with 400 banked salvage only Chain
                // Lightning among the relics enters the pool.
                if (unlockAt <= 0 || Meta.Total >= unlockAt) pool.Add(all[i]);
            }

            var picks = new List<UpgradeOption>();
            int count = Mathf.Min(n, pool.Count);
            for (int j = 0; j < count; j++)
            {
                // Weights are summed again on each draw because the pool shrinks. With everything
                // unlocked the total is 10 + 3 × 0.42 + 3 × 0.17 = 11.77, so the chance that a
                // given relic is the first card is about 1.4 percent.
                float total = 0f;
                for (int i = 0; i < pool.Count; i++) total += RarityWeight(pool[i].Rarity);
                float r = Random.value * total;
                // Starting at the last entry covers rounding that leaves r just above zero after
                // the full walk.
                int pick = pool.Count - 1;
                for (int i = 0; i < pool.Count; i++)
                {
                    r -= RarityWeight(pool[i].Rarity);
                    if (r <= 0f) { pick = i; break; }
                }
                picks.Add(pool[pick]);
                pool.RemoveAt(pick);
            }
            return picks;
        }

        /// <summary>
        /// Any rarity other than Common or Rare gets the relic weight.
        /// </summary>
        static float RarityWeight(Rarity r)
        {
            if (r == Rarity.Common) return 1f;
            if (r == Rarity.Rare) return 0.42f;
            return 0.17f;
        }

        /// <summary>Banked salvage needed before a relic can be offered (0 = always available).</summary>
        static int RelicUnlockAt(UpgradeId id)
        {
            switch (id)
            {
                case UpgradeId.ChainLightning: return 350;
                case UpgradeId.VampiricPlating: return 650;
                case UpgradeId.OrbitalSentry: return 1100;
                default: return 0;
            }
        }

        /// <summary>
        /// An index outside the offer is ignored, so pressing 3 with only two cards does nothing
        /// and the pause goes on.
        /// </summary>
        public void Choose(int index, string source = "UI")
        {
            if (index < 0 || index >= Offer.Count) return;
            var pick = Offer[index];
            if (PlayerController.I != null)
                PlayerController.I.ApplyUpgrade(pick.Id, out _);
            ChosenUpgrades++;
            // Offer age uses unscaled time because game time was frozen while the cards were
            // shown.
            string dt = (Time.unscaledTime - LevelUpShownAt).ToString("0.00");
            Debug.Log("[VOIDFORGED] AUGMENT " + pick.Title + " [" + pick.Rarity + "] via " + source + " (offerAge=" + dt + "s)");
            Trace.Log("CHOOSE #" + index + " " + pick.Title + " via=" + source + " offerAge=" + dt + "s");
            State = RunState.Running;
            Time.timeScale = 1f;
            Offer.Clear();
        }

        public void AddSalvage(float amount) { SalvageCarried += amount; }

        /// <summary>Route an orb's value through the salvage multiplier.</summary>
        public void AddOrbValue(float v) { AddSalvage(v * SalvageMultiplier); }

        // ---- extraction / death ----
        public void OnExtracted()
        {
            Trace.Log("RUN end EXTRACTED t=" + RunTime.ToString("0.0") + " salvage=" + SalvageCarried.ToString("0"));
            // The state guard lets only the first of extraction or death take effect; the trace
            // line above is still written on every call.
            if (State != RunState.Running) return;     // can't both extract and die, or extract twice
            State = RunState.Extracted;
            Time.timeScale = 0f;
            FinalTime = RunTime; FinalKills = Kills; FinalLevel = Level; FinalSalvage = SalvageCarried;
            // Carried salvage is rounded and added to the persistent total, and a new best is
            // saved only when this run's amount beats it.
            int banked = Mathf.RoundToInt(SalvageCarried);
            TotalSalvage = Meta.Total + banked;
            Meta.Total = TotalSalvage;
            if (banked > BestRunSalvage) { BestRunSalvage = banked; Meta.Best = banked; }
            SoundManager.PlayExtract();
        }

        public void OnDeath()
        {
            Trace.Log("RUN end DEAD t=" + RunTime.ToString("0.0") + " salvage=" + SalvageCarried.ToString("0"));
            if (State != RunState.Running) return;     // can't both extract and die, or die twice
            State = RunState.Dead;
            Time.timeScale = 0f;
            FinalTime = RunTime; FinalKills = Kills; FinalLevel = Level;
            // Only the DeathRetain share survives, rounded down: 137 carried at 0.25 keeps 34.
            // When nothing is kept, the persistent total is left untouched.
            int kept = Mathf.FloorToInt(SalvageCarried * DeathRetain);
            FinalSalvage = kept;
            if (kept > 0) { TotalSalvage = Meta.Total + kept; Meta.Total = TotalSalvage; }
            Meta.Runs = Runs;
            SoundManager.PlayKill(true);
            GameBootstrap.I.Shake(1.3f);
        }

        public void Restart()
        {
            Time.timeScale = 1f;
            var sc = SceneManager.GetActiveScene();
            // A scene outside the build list has a negative build index, so the reload falls back
            // to index 0; static flags such as AutoDeploy survive the reload.
            SceneManager.LoadScene(sc.buildIndex >= 0 ? sc.buildIndex : 0);
        }

        // drop destroyed entities from the live lists
        void Prune()
        {
            // Destroyed Unity objects compare equal to null, and removing from the end keeps the
            // indices still to be visited valid.
            for (int i = Enemies.Count - 1; i >= 0; i--) if (Enemies[i] == null) Enemies.RemoveAt(i);
            for (int i = Projectiles.Count - 1; i >= 0; i--) if (Projectiles[i] == null) Projectiles.RemoveAt(i);
            for (int i = Orbs.Count - 1; i >= 0; i--) if (Orbs[i] == null) Orbs.RemoveAt(i);
        }
    }
}
