/*
 * Xunit tests that drive the game through a simulated host and check its rules against exact
 * numbers. Each test deploys a run or builds a bare ArenaGrid. It then steps frames, presses keys
 * or writes fields directly, and asserts on ship stats, enemy hit points, extraction state, trace
 * lines or on-screen text. The fixture members Rm, Ship, Host and Meta and the static RunManager
 * switches are shared state, so a test sets the switches it needs before Deploy. Several tests
 * disable Rm or Ship so that run time or the ship's own fire cannot disturb the rule being
 * measured.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Voidforged.Tests
{
    /// <summary>The rules the jobs rest on, a group a test.</summary>
    public class RuleTests : GameTest
    {
        [Fact]
        public void ExtractionWindowsKeepTheirCycleAndProgressDecays()
        {
            Deploy();
            // Disabled so that each frame sees exactly the RunTime the loop writes.
            Rm.enabled = false;
            var ex = GameBootstrap.I.Extraction;
            // The samples trace two windows. There is a warning by 46 s, an open window from 50 s
            // until before 62.5 s, a warning again by 100.5 s and a second opening by 105.5 s; no
            // sample is both open and soon.
            foreach (var (t, open, soon) in new[] { (10f, false, false), (46f, false, true), (50f, true, false), (61.9f, true, false), (62.5f, false, false), (100.5f, false, true), (105.5f, true, false) })
            {
                Rm.RunTime = t;
                Host.Frame(1f / 60f);
                Assert.Equal(open, ex.WindowOpen);
                Assert.Equal(soon, ex.WindowSoon);
            }
            ex.Progress = 0.5f;
            // With no one at the pad, progress of 0.5 falls to about 0.175 within half a second.
            Host.Run(0.5f);
            Assert.InRange(ex.Progress, 0.17f, 0.18f);
            // At 70 s the window is shut, so pressing E on the pad does not hold progress: it
            // still drops, to about 0.28 in 0.2 s, and the HUD then reports the pad offline.
            Rm.RunTime = 70f;
            Ship.transform.position = GameBootstrap.Arena.PadSpawn;
            Host.Press(KeyCode.E);
            ex.Progress = 0.5f;
            Host.Run(0.2f);
            Assert.InRange(ex.Progress, 0.27f, 0.29f);
            Host.Run(0.3f);
            Assert.True(Shows("PAD  OFFLINE"));
        }

        [Fact]
        public void EveryUpgradeDoesWhatItsCardSays()
        {
            Deploy();
            string label;
            // Applies every UpgradeId once; the asserted values below are the combined result of
            // all of them, and the labels are discarded.
            foreach (UpgradeId id in System.Enum.GetValues(typeof(UpgradeId))) Ship.ApplyUpgrade(id, out label);
            var s = Ship;
            Assert.Equal(15.6f, s.Damage, 3);
            Assert.Equal(2.928f, s.FireRate, 3);
            Assert.Equal(2, s.Projectiles);
            Assert.Equal(7.84f, s.MoveSpeed, 3);
            Assert.Equal(6.3f, s.PickupRadius, 3);
            Assert.Equal(125f, s.Hp);
            Assert.Equal(1, s.Pierce);
            Assert.Equal(28.32f, s.ProjSpeed, 3);
            Assert.Equal(22.4f, s.Range, 3);
            Assert.Equal(0.936f, s.DashCooldown, 3);
            Assert.Equal(1.18f, Rm.SalvageMultiplier, 3);
            Assert.Equal(0.15f, s.CritChance, 3);
            Assert.Equal(0.9f, s.OverclockBonus, 3);
            Assert.Equal(2.6f, s.ExplodeRadius, 3);
            Assert.Equal(3, s.ChainTargets);
            Assert.Equal(1.1f, s.LifestealPerKill, 3);
            Rm.AddOrbValue(1.5f);
            // Orb value is scaled by the salvage multiplier: 1.5 × 1.18 = 1.77.
            Assert.Equal(1.77f, Rm.SalvageCarried, 3);
            // A kill repairs 1.1 hull and detonates on a neighbour.
            s.Hp = 50f;
            var neighbour = Place(Enemy.Kind.Brute, 2f, -10f);
            // The neighbour sits 2 units away and starts as a Brute at 45 hp, so falling below 45
            // shows the blast reached it.
            Place(Enemy.Kind.Brute, 0f, -10f).TakeDamage(1e6f, false);
            Assert.Equal(51.1f, s.Hp, 3);
            Assert.True(neighbour.hp < 45f);
            // OrbitalSentry was already applied in the loop, so a second application still leaves
            // a single drone.
            Ship.ApplyUpgrade(UpgradeId.OrbitalSentry, out label);
            Assert.Single(Host.All<Drone>());
            // The drone fights: with the ship's own guns still, bolts still fly at an enemy in reach.
            Host.Run(0.7f);
            // With the ship disabled, any projectile found next has to come from the drone.
            Ship.enabled = false;
            Place(Enemy.Kind.Brute, 0f, 8f).hp = 1e6f;
            Host.Run(0.1f);
            Assert.NotEmpty(Host.All<Projectile>());
            Ship.enabled = true;
            Host.Run(0.5f);
            // Once the ship fires again, its bolts carry the Pierce of 1 granted by the upgrades.
            Assert.Contains(Host.All<Projectile>(), b => b.pierce == 1);
        }

        [Fact]
        public void DamageSkipsDashesRefillsInGodModeAndStopsAfterTheRun()
        {
            Deploy();
            Ship.TakeDamage(10f);
            // A hit straight after Deploy leaves the hull at 100; after 0.7 s the same hit lands.
            Assert.Equal(100f, Ship.Hp);
            Host.Run(0.7f);
            Ship.TakeDamage(10f);
            Assert.Equal(90f, Ship.Hp);
            // A hit during the dash is ignored, and 0.3 s later hits land again.
            Host.Press(KeyCode.Space);
            Host.Frame(1f / 60f);
            Ship.TakeDamage(10f);
            Assert.Equal(90f, Ship.Hp);
            Host.Run(0.3f);
            Ship.TakeDamage(10f);
            Assert.Equal(80f, Ship.Hp);
            RunManager.GodMode = true;
            // In god mode a hit refills the hull to 100 instead of lowering it from 80.
            Ship.TakeDamage(50f);
            Assert.Equal(100f, Ship.Hp);
            RunManager.GodMode = false;
            // After extraction, damage no longer applies.
            Rm.OnExtracted();
            Ship.TakeDamage(10f);
            Assert.Equal(100f, Ship.Hp);
        }

        [Fact]
        public void BoltsPierceCritAndChain()
        {
            Deploy();
            Rm.enabled = false;
            Ship.enabled = false;
            Enemy[] row = new Enemy[0];
            // Clears the last row, places three Brutes and fires one bolt from the west at them.
            Enemy[] Shoot(float dmg, int pierce)
            {
                // Destroy is deferred to the end of a frame, so one frame is stepped before the
                // new row is placed.
                foreach (var e in row) Object.Destroy(e.gameObject);
                Host.Frame(1f / 60f);
                row = new[] { Place(Enemy.Kind.Brute, -4f, -20f), Place(Enemy.Kind.Brute, 0f, -20f), Place(Enemy.Kind.Brute, 8f, -20f) };
                // Disabled so the Brutes stay in place and do not act while the bolt flies.
                foreach (var e in row) e.enabled = false;
                Projectile.Spawn(new Vector3(-6f, 0.95f, -20f), Vector3.right, 24f, dmg, 1f, pierce, 0.3f);
                Host.Run(0.6f);
                return row;
            }
            // With pierce 1 the bolt hits the Brutes at x -4 and 0 for 10 each (45 to 35) and
            // stops before the one at x 8.
            Assert.Equal(new[] { 35f, 35f, 45f }, Shoot(10f, 1).Select(e => e.hp));
            Ship.CritChance = 1f;
            Ship.ChainTargets = 2;
            Ship.ChainMult = 0.5f;
            // A crit of 24 on the first, then arcs of 12 to the nearest other and back; the third is 8 away.
            Assert.Equal(new[] { 9f, 33f, 45f }, Shoot(10f, 0).Select(e => e.hp));
            // With crits off the chain still runs at ChainMult 0.5, so an arc carries half the
            // bolt's damage.
            Ship.CritChance = 0f;
            // A killing blow still arcs 25 to the next one.
            Assert.Equal(new[] { 0f, 20f, 45f }, Shoot(50f, 0).Select(e => e.hp));
        }

        [Fact]
        public void SpawnKindsArriveByTime()
        {
            // GodMode keeps the ship alive through 35 s of simulated play.
            RunManager.GodMode = RunManager.AutoPick = true;
            Deploy();
            Host.Run(20f);
            Assert.Contains("first kind=Chaser", Trace());
            // Jumping the clock to 200 s passes every gate, so all four kinds appear in the next
            // 15 s.
            Rm.RunTime = 200f;
            Host.Run(15f);
            // Each kind's first spawn comes after its gate: Spitter 25 s, Bomber 45 s, Flayer 75 s.
            foreach (var (k, gate) in new[] { ("Brute", 0f), ("Spitter", 25f), ("Bomber", 45f), ("Flayer", 75f) })
            {
                // Single also requires exactly one "first kind=" line per kind.
                string line = Trace().Split('\n').Single(l => l.Contains("first kind=" + k));
                // The time after " t=" is parsed with the invariant culture so a comma-decimal
                // locale cannot break it; Brute's gate of 0 only requires a positive time.
                Assert.True(float.Parse(line.Split(" t=")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture) > gate, line);
            }
            Assert.Contains("SPAWN first elite", Trace());
        }

        [Fact]
        public void RelicsWaitForTheirBankUnlock()
        {
            UpgradeId[] Seen(int bank)
            {
                Meta.Total = bank;
                // Three hundred rolls of three give each unlocked id many chances to appear, so
                // its absence points to the lock.
                return Enumerable.Range(0, 300).SelectMany(i => Rm.RollUpgrades(3)).Select(o => o.Id).Distinct().ToArray();
            }
            // Every id at or after ChainLightning in enum order is locked below a bank of 350.
            Assert.DoesNotContain(Seen(349), id => id >= UpgradeId.ChainLightning);
            var at350 = Seen(350);
            Assert.Contains(UpgradeId.ChainLightning, at350);
            Assert.DoesNotContain(UpgradeId.VampiricPlating, at350);
            var at1100 = Seen(1100);
            Assert.Contains(UpgradeId.VampiricPlating, at1100);
            Assert.DoesNotContain(UpgradeId.OrbitalSentry, Seen(1099));
            Assert.Contains(UpgradeId.OrbitalSentry, at1100);
        }

        [Fact]
        public void ForgeRanksCapAndBonusesScale()
        {
            // A stored rank of 9 reads back as 3, so Rank caps at the maximum and NextCost reports
            // -1.
            PlayerPrefs.SetInt("vf_forge_" + (int)ForgeId.Speed, 9);
            Meta.Total = 1000;
            Assert.Equal(3, Meta.Rank(ForgeId.Speed));
            Assert.Equal(-1, Meta.NextCost(ForgeId.Speed));
            Assert.False(Meta.CanAfford(ForgeId.Speed));
            Host.Click(1116, 318);
            Host.Frame(1f / 60f);
            // The click at (1116, 318) leaves the bank of 1000 untouched, and the screen shows
            // MAX.
            Assert.Equal(1000, Meta.Total);
            Assert.True(Shows("MAX"));
            PlayerPrefs.SetInt("vf_forge_" + (int)ForgeId.Damage, 5);
            PlayerPrefs.SetInt("vf_forge_" + (int)ForgeId.Dash, 3);
            PlayerPrefs.SetInt("vf_forge_" + (int)ForgeId.Insurance, 3);
            Deploy();
            Assert.Equal(15.6f, Ship.Damage, 3);
            // Speed rank 3 scales a base of 7 by 1.12.
            Assert.Equal(7f * 1.12f, Ship.MoveSpeed, 3);
            Assert.Equal(0.96f, Ship.DashCooldown, 3);
            Assert.Equal(0.75f, Rm.DeathRetain, 3);
        }

        [Fact]
        public void ArenaBlocksSlidesRoutesAndSees()
        {
            var a = new ArenaGrid();
            // The x step is blocked at 8.4 while the z step of 0.5 still applies, so movement
            // slides along the wall.
            var p = a.Move(new Vector3(8.4f, 0f, 0f), new Vector3(0.5f, 0f, 0.5f), 0.55f);
            Assert.Equal(8.4f, p.x, 3);
            Assert.Equal(0.5f, p.z, 3);
            // At x 30 a further step of 2 east leaves x unchanged, so the grid holds movement at
            // its edge.
            Assert.Equal(30f, a.Move(new Vector3(30f, 0f, 0f), new Vector3(2f, 0f, 0f), 0.55f).x);
            a.RebuildFlow(Vector3.zero);
            // Seven cells east, round the five-cell bar: up three, across, and down again.
            Assert.Equal(13, a.PathCells(new Vector3(14f, 0f, 0f)));
            Vector3 walker = new Vector3(14f, 0f, 0f);
            // Follows FlowDir in steps of 0.5 for at most 60 steps; reaching 0 path cells shows
            // the field leads to the origin.
            for (int i = 0; i < 60 && a.PathCells(walker) > 0; i++) walker = a.Move(walker, a.FlowDir(walker) * 0.5f, 0.55f);
            Assert.Equal(0, a.PathCells(walker));
            // Beside the bar's end the way turns the corner, never cuts it.
            Assert.Equal(0f, a.FlowDir(new Vector3(12f, 0f, 4f)).x);
            Assert.False(a.LineOfSight(Vector3.zero, new Vector3(14f, 0f, 0f)));
            Assert.True(a.LineOfSight(Vector3.zero, a.PadSpawn));
            Assert.False(a.WalkableAt(new Vector3(10f, 0f, 0f)));
            // (10, 0, 0) is inside the bar, and NearestWalkable moves a point just beside it onto
            // a walkable cell.
            Assert.True(a.WalkableAt(a.NearestWalkable(new Vector3(10f, 0f, 0.3f))));
            var spawn = a.PickSpawn(Vector3.zero, 9f, 40f);
            Assert.InRange(spawn.magnitude, 9f, 40f);
            // A spawn must lie 9 to 40 units from the origin and still have a path back.
            Assert.True(a.PathCells(spawn) > 0);
        }

        [Fact]
        public void SwarmHurtsByContactBlastAndBolt()
        {
            Deploy();
            Host.Run(0.7f);
            Rm.enabled = false;
            Ship.enabled = false;
            var chaser = Place(Enemy.Kind.Chaser, 0f, 2f);
            // Huge hp keeps the chaser alive, so the 4 hull lost in 0.5 s comes from contact
            // alone.
            chaser.hp = 1e6f;
            Host.Run(0.5f);
            Assert.Equal(96f, Ship.Hp);
            Object.Destroy(chaser.gameObject);
            Ship.Hp = 100f;
            var bomber = Place(Enemy.Kind.Bomber, 0f, 4f);
            Host.Frame(1f / 60f);
            // The bomber removes itself within 1.5 s and deals 22 damage. It counts as no kill and
            // drops no loot.
            Assert.True(RunUntil(() => bomber == null, 1.5f));
            Assert.Equal(78f, Ship.Hp);
            Assert.Equal(0, Rm.Kills);
            Assert.Empty(Host.All<LootOrb>());
            var spitter = Place(Enemy.Kind.Spitter, 0f, 12f);
            Host.Run(3.5f);
            // In 3.5 s the spitter deals 9 damage while closing from z 12 to between 7 and 10,
            // short of the ship.
            Assert.Equal(69f, Ship.Hp);
            Assert.InRange(spitter.transform.position.z, 7f, 10f);
        }

        [Fact]
        public void QaSwitchesDoWhatTheirCommentsSay()
        {
            RunManager.AutoAim = true;
            Host.Frame(1f / 60f);
            // AutoAim alone is enough to show the QA banner before any run starts.
            Assert.True(Shows("QA HOOKS ACTIVE"));
            RunManager.GrantAll = RunManager.PerfLog = RunManager.Stress = RunManager.GodMode = true;
            Deploy();
            // GrantAll yields the drone, pierce 1 and three chain targets, matching the full set
            // of upgrades.
            Assert.True(Ship.HasDrone && Ship.Pierce == 1 && Ship.ChainTargets == 3);
            Host.MoveMouse(1300, 450);
            Host.Run(2f);
            // Under AutoAim, moving the mouse does not switch the ship to mouse aim.
            Assert.False(Ship.MouseAim);
            // Stress: a wave of three every 0.45 s, against one enemy a second.
            Assert.True(Rm.Enemies.Count + Rm.Kills >= 9);
            Host.Run(3.5f);
            // After another 3.5 s the perf logger has written a [PERF] line.
            Assert.Contains("[PERF]", Log.ToString());
        }
    }
}
