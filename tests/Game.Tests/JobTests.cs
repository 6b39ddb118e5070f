using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Voidforged.Tests
{
    /// <summary>One short test a job of shared/JOBS.md, through the game as the player joins it.</summary>
    public class JobTests : GameTest
    {
        [Fact]
        public void StartShowsTheHangar()
        {
            // The double space after SALVAGE must match the label exactly, and the 0 holds only
            // because every test starts in an empty data folder.
            Assert.True(Shows("THE HANGAR") && Shows("BANKED SALVAGE  0") && Shows("DEPLOY"));
            foreach (var d in Meta.Defs) Assert.True(Shows(d.Name));
            Assert.True(Shows("120 SALV"));
            Assert.Contains("Hangar entered", Log.ToString());
        }

        [Fact]
        public void ForgeBuysOneRankThatPersists()
        {
            Meta.Total = 400;
            for (int i = 0; i < 3; i++)
            {
                // A fixed pixel on the 1600x900 screen that Launch sets up, which the rank
                // assertions show is the hull forge button; a frame must follow each click for it
                // to take effect.
                Host.Click(484, 318);
                Host.Frame(1f / 60f);
            }
            // 120 then 260; the third click, at 450, is broke and buys nothing.
            Assert.Equal(20, Meta.Total);
            // 400 - 120 - 260 = 20 left, and two ranks bought.
            Assert.Equal(2, Meta.Rank(ForgeId.Hull));
            Assert.True(Shows("450 SALV"));
            // Launch resets the host and boots again on the same Data folder, so the total and the
            // rank must come back from the saved prefs file rather than from memory.
            Launch();
            Assert.Equal(20, Meta.Total);
            Assert.Equal(2, Meta.Rank(ForgeId.Hull));
            Assert.True(Shows("BANKED SALVAGE  20"));
        }

        [Fact]
        public void DeployStartsARunWithTheForgeApplied()
        {
            // Writing the pref before Deploy stands in for two bought hull ranks, which the run is
            // expected to turn into 120 hull against the plain 100 that HudShowsTheRun sees.
            PlayerPrefs.SetInt("vf_forge_" + (int)ForgeId.Hull, 2);
            Deploy();
            Assert.Equal(RunState.Running, Rm.State);
            Assert.Equal(120f, Ship.MaxHp);
            Assert.Equal(120f, Ship.Hp);
            Assert.Contains("RUN start", Trace());
        }

        [Fact]
        public void ShipMovesStopsAtWallsAndDashes()
        {
            Deploy();
            // Press only queues the key; Input.Step makes it held on the next frame, so Host.Run
            // moves the ship with D down.
            Host.Press(KeyCode.D);
            Host.Run(0.5f);
            // At the 7 units per second implied by the dash check below, 0.5 s gives 3.5, inside
            // the 3.3 to 3.7 range.
            Assert.InRange(Ship.transform.position.x, 3.3f, 3.7f);
            Host.Run(2f);
            // The wall bar east of the spawn has its face at x = 9.
            Assert.InRange(Ship.transform.position.x, 8.3f, 8.46f);
            Host.Release(KeyCode.D);
            Host.Press(KeyCode.A);
            Host.Run(0.1f);
            float from = Ship.transform.position.x;
            // The dash is pressed while A is still held, so it heads west.
            Host.Press(KeyCode.Space);
            Host.Frame(1f / 60f);
            Assert.True(Ship.IsInvulnerable);
            Host.Run(0.2f);
            // After about 0.2 s more the dash has ended but the invulnerability outlasts it.
            Assert.True(!Ship.IsDashing && Ship.IsInvulnerable);
            Host.Run(0.1f);
            Assert.True(Ship.DashCooldownRemaining > 0.8f);
            // A walk of the same 0.32 s covers 2.2 units.
            Assert.True(from - Ship.transform.position.x > 2f * 7f * 0.32f);
            Assert.True(Shows("SPACE  CHARGING"));
        }

        [Fact]
        public void BoltsFireAtTheAimAndTheMouseSteersIt()
        {
            Deploy();
            var brute = Place(Enemy.Kind.Brute, 0f, -8f);
            Host.Run(0.3f);
            // The mouse rests on the ship at the screen centre, so aim falls to the brute placed
            // due south at z = -8.
            Assert.True(Ship.AimDir.z < -0.99f);
            Assert.True(brute.hp < 45f);
            // Huge hp keeps it alive as a target for the rest of the test.
            brute.hp = 1e6f;
            // 500 pixels right of centre on the same row turns aim to +x and switches MouseAim on.
            Host.MoveMouse(1300, 450);
            Host.Run(0.1f);
            Assert.True(Ship.MouseAim);
            Assert.True(Ship.AimDir.x > 0.99f);
            // A little off the line to an enemy, the aim still locks on it.
            var east = Place(Enemy.Kind.Brute, 8f, 0f);
            east.hp = 1e6f;
            Host.MoveMouse(1300, 480);
            Ship.Projectiles = 3;
            Host.Run(0.5f);
            Assert.Same(east, Ship.AimTarget);
            // Three distinct rounded dir.z values mean the three projectiles leave on three
            // different headings.
            Assert.Equal(3, Host.All<Projectile>().Select(b => Mathf.RoundToInt(b.dir.z * 100f)).Distinct().Count());
        }

        [Fact]
        public void SwarmSpawnsOnFloorAndFindsItsWayRoundWalls()
        {
            Deploy();
            // God mode keeps the ship alive for three seconds of swarm.
            RunManager.GodMode = true;
            Host.Run(3f);
            Assert.NotEmpty(Rm.Enemies);
            Assert.All(Rm.Enemies, e => Assert.True(GameBootstrap.Arena.WalkableAt(e.transform.position)));
            var chaser = Place(Enemy.Kind.Chaser, 14f, 0f);
            chaser.hp = 1e6f;
            // At x = 14 the chaser is beyond the wall bar whose face is at x = 9, so it can only
            // reach the ship by going round.
            Assert.False(GameBootstrap.Arena.LineOfSight(chaser.transform.position, Ship.transform.position));
            // It ends touching the hull: 0.55 + 0.55 apart on the ground.
            Assert.True(RunUntil(() => Vector3.Distance(chaser.transform.position, GameBootstrap.Arena.PlayerSpawn) < 1.15f, 8f));
        }

        [Fact]
        public void KillsDropSalvageTheShipCollects()
        {
            Deploy();
            Place(Enemy.Kind.Chaser, 0f, 4f);
            // Auto-aim at a chaser 4 units north should kill it within two seconds.
            Assert.True(RunUntil(() => Rm.Kills > 0, 2f));
            Assert.True(Rm.Xp > 0f && Rm.Chaos > 0f);
            Host.Frame(1f / 60f);
            // One more frame, and then the run's orb list must match the LootOrb objects in the
            // scene.
            Assert.Equal(Host.All<LootOrb>().Count, Rm.Orbs.Count);
            Assert.True(RunUntil(() => Rm.SalvageCarried >= 1.5f, 2f));
            Assert.True(Shows("SALVAGE CARRIED"));
        }

        [Fact]
        public void LevelUpPausesOffersThreeCardsAndInstalls()
        {
            Deploy();
            // Six xp is expected to fill the first level.
            Rm.Xp = 6f;
            Host.Frame(1f / 60f);
            Assert.Equal(RunState.LevelUp, Rm.State);
            // Time.timeScale 0 is the pause; Host keeps stepping frames while it holds.
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(3, Rm.Offer.Select(o => o.Id).Distinct().Count());
            Assert.True(Shows("SYSTEM UPGRADE"));
            Assert.Contains("LEVELUP open", Trace());
            // Forcing the second card to Pierce makes the pick's result known.
            Rm.Offer[1].Id = UpgradeId.Pierce;
            // A key held from before the pause picks nothing in the first half second.
            Host.Press(KeyCode.Alpha2);
            Host.Frame(1f / 60f);
            Assert.Equal(RunState.LevelUp, Rm.State);
            Host.Release(KeyCode.Alpha2);
            // After the release and more than half a second, pressing Alpha2 again is a fresh
            // key-down edge.
            Host.Run(0.6f);
            Host.Press(KeyCode.Alpha2);
            Host.Frame(1f / 60f);
            Assert.Equal(RunState.Running, Rm.State);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(1, Ship.Pierce);
            // CHOOSE #1 matches Offer[1], the card behind key 2.
            Assert.Contains("CHOOSE #1", Trace());
            string label;
            // ApplyUpgrade is called directly, without cards, to check that a sentry adds exactly
            // one Drone.
            Ship.ApplyUpgrade(UpgradeId.OrbitalSentry, out label);
            Assert.Single(Host.All<Drone>());
        }

        [Fact]
        public void ChaosBringsTheWardenOnce()
        {
            Deploy();
            RunManager.GodMode = true;
            // Chaos is set just short of where the Warden comes; killing the chaser placed at z =
            // 5 is expected to push it over.
            Rm.Chaos = 79.5f;
            Place(Enemy.Kind.Chaser, 0f, 5f);
            Assert.True(RunUntil(() => Rm.WardenSpawned, 2f));
            Assert.NotEmpty(Host.All<Telegraph>());
            // A second kill after the Warden has come must not bring another.
            Place(Enemy.Kind.Chaser, 0f, -4f);
            Host.Run(1f);
            var wardens = Rm.Enemies.Where(e => e != null && e.kind == Enemy.Kind.Warden).ToList();
            Assert.Single(wardens);
            Assert.Contains("BOSS breach", Trace());
            Assert.True(Shows("BREACH: LIVE"));
            int orbs = Rm.Orbs.Count;
            wardens[0].TakeDamage(1e6f, false);
            // Killing the Warden must add at least 12 orbs.
            Assert.True(Rm.Orbs.Count - orbs >= 12);
        }

        [Fact]
        public void ExtractionInAnOpenWindowBanksTheHaul()
        {
            Meta.Total = 100;
            Deploy();
            RunManager.GodMode = true;
            Rm.SalvageCarried = 42.4f;
            Rm.RunTime = 50f;
            Ship.transform.position = GameBootstrap.Arena.PadSpawn;
            Host.Run(0.5f);
            // Standing on the pad with the window open does not start extraction; pressing E does.
            Assert.Equal(0f, GameBootstrap.I.Extraction.Progress);
            Assert.Contains("WINDOW open", Trace());
            Host.Press(KeyCode.E);
            Assert.True(RunUntil(() => Rm.State == RunState.Extracted, 4f));
            // 100 banked plus the 42 whole units of 42.4 carried gives 142, and 42 becomes the
            // best haul.
            Assert.Equal(142, Meta.Total);
            Assert.Equal(42, Meta.Best);
            Assert.True(Shows("EXTRACTED"));
        }

        [Fact]
        public void DeathBanksOnlyTheInsuredFraction()
        {
            PlayerPrefs.SetInt("vf_forge_" + (int)ForgeId.Insurance, 1);
            Meta.Total = 100;
            Deploy();
            Host.Run(0.7f);
            Rm.SalvageCarried = 47f;
            Ship.TakeDamage(500f);
            Host.Frame(1f / 60f);
            Assert.Equal(RunState.Dead, Rm.State);
            // Of 47 carried, 11 are banked at insurance rank 1, and a death does not count toward
            // the best haul.
            Assert.Equal(111, Meta.Total);
            Assert.Equal(0, Meta.Best);
            Assert.True(Shows("HULL BREACH"));
        }

        [Fact]
        public void EndScreenRestartsOrOpensTheForge()
        {
            Deploy();
            Host.Run(0.7f);
            Ship.TakeDamage(500f);
            Host.Frame(1f / 60f);
            Assert.True(Shows("TIME SURVIVED") && Shows("SWARM DESTROYED"));
            var first = Rm;
            // R builds a new RunManager and starts the second run.
            Host.Press(KeyCode.R);
            Host.Run(0.1f);
            Assert.NotSame(first, Rm);
            Assert.Equal(RunState.Running, Rm.State);
            Assert.Equal(2, Meta.Runs);
            Host.Run(0.7f);
            Ship.TakeDamage(500f);
            // The two buttons at y = 526 restart the run and return to the hangar, as the
            // following assertions show.
            Host.Click(641, 526);
            Host.Run(0.1f);
            Assert.Equal(RunState.Running, Rm.State);
            Host.Run(0.7f);
            Ship.TakeDamage(500f);
            Host.Click(959, 526);
            Host.Run(0.1f);
            Assert.Equal(RunState.Hangar, Rm.State);
            Assert.True(Shows("THE HANGAR"));
        }

        [Fact]
        public void HudShowsTheRun()
        {
            Deploy();
            Ship.Hp = 73f;
            Host.Frame(1f / 60f);
            // 73 / 100 shows the set hull over the unranked maximum.
            foreach (var s in new[] { "HULL INTEGRITY", "73 / 100", "RUN TIME", "CHAOS", "SALVAGE CARRIED", "AUGMENT LV 1", "PHASE DASH", "EXTRACTION LOCKED", "DOCKING PAD", "WASD MOVE" })
                Assert.True(Shows(s), s);
            Rm.RunTime = 17f;
            Host.Frame(1f / 60f);
            // At 17 s of run time the controls hint is gone.
            Assert.False(Shows("WASD MOVE"));
        }

        [Fact]
        public void MTogglesMute()
        {
            Host.Press(KeyCode.M);
            Host.Frame(1f / 60f);
            Assert.True(Shows("AUDIO MUTED"));
            // The mute toggles on key-down edges, so M must be released and pressed again to
            // unmute.
            Host.Release(KeyCode.M);
            Host.Frame(1f / 60f);
            Host.Press(KeyCode.M);
            Host.Frame(1f / 60f);
            Assert.False(Shows("AUDIO MUTED"));
        }

        [Fact]
        public void SelfTestPassesAndLeavesTheBankAlone()
        {
            Directory.CreateDirectory(Path.Combine(Data, ".arena-data"));
            // Play sets HOME to Data, so the player reads this prefs file from .arena-data under
            // it.
            File.WriteAllText(Path.Combine(Data, ".arena-data", "prefs.txt"), "vf_total=77\nvf_forge_0=2\n");
            // Standard input is the player's script: advance 0.1 s, then quit.
            string output = Play("wait 0.1\nquit\n", "-vfselftest");
            foreach (var s in new[] { "cards 1600x900 -> PASS", "cards 2560x1440 -> PASS", "cards 1280x720 -> PASS", "forge -> PASS", "rarity -> PASS", "SELFTEST complete" })
                Assert.Contains(s, output);
            Assert.DoesNotContain("FAIL", output);
            string prefs = File.ReadAllText(Path.Combine(Data, ".arena-data", "prefs.txt"));
            Assert.Contains("vf_total=77", prefs);
            // The self-test must leave both saved values as they were.
            Assert.Contains("vf_forge_0=2", prefs);
        }

        [Fact]
        public void QaSwitchesPlayOnTheirOwn()
        {
            // Forty seconds with god mode and automatic deploy and picks must pass with no hangar
            // and no death.
            string output = Play("wait 40\nscreen\nquit\n", "-vfautodeploy", "-vfautopick", "-vfgod");
            Assert.DoesNotContain("Hangar entered", output);
            Assert.Contains("via AUTOPICK", output);
            Assert.Contains("QA HOOKS ACTIVE", output);
            Assert.Contains("RUN TIME", output);
            Assert.DoesNotContain("HULL BREACH", output);
        }

        [Fact]
        public void RunWritesTraceAndArenaDump()
        {
            Deploy();
            Assert.Contains("ARENA name=FOUNDRY", Trace());
            var dump = File.ReadAllLines(Path.Combine(Data, "vf-arena.txt"));
            // One line before the grid, then one line per arena row; dump[1] is the first row,
            // made only of walls.
            Assert.Equal(GameBootstrap.Arena.Height + 1, dump.Length);
            Assert.Equal(new string('#', GameBootstrap.Arena.Width), dump[1]);
            Assert.Single(dump, l => l.Contains('P'));
            Assert.Single(dump, l => l.Contains('X'));
        }
    }
}
