using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Voidforged;
using Xunit;

// The engine stand-in is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Voidforged.Tests
{
    /// <summary>Boots the real game on the stand-in, in a fresh data folder, with a seeded Random and the log captured.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "arena-test-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new StringWriter();
        readonly TextWriter _out = Console.Out;

        protected GameTest()
        {
            Console.SetOut(Log);
            Launch();
        }

        /// <summary>A launch of the game, as the player does it; again for a relaunch on the same data.</summary>
        protected void Launch()
        {
            Host.Reset();
            UnityEngine.Random.InitState(1234);
            Host.Boot(Data, 1600, 900, typeof(RunManager).Assembly);
            Host.Frame(1f / 60f);
        }

        public void Dispose()
        {
            Host.Reset();
            Console.SetOut(_out);
            Directory.Delete(Data, true);
            // The stand-in logs a script's exception and plays on, as Unity does; a test does not.
            Assert.DoesNotContain("Exception", Log.ToString());
        }

        protected static RunManager Rm { get { return RunManager.I; } }
        protected static PlayerController Ship { get { return PlayerController.I; } }

        /// <summary>Clicks DEPLOY, then rests the mouse on the ship so aim falls to the nearest enemy.</summary>
        protected static void Deploy()
        {
            Host.Click(800, 545);
            Host.Frame(1f / 60f);
            Host.MoveMouse(800, 450);
        }

        protected static bool Shows(string text) { return Host.Labels.Exists(l => l.text.Contains(text)); }

        protected static Enemy Place(Enemy.Kind kind, float x, float z) { return Rm.SpawnNear(kind, new Vector3(x, 0f, z), 1f); }

        protected static bool RunUntil(Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds * 60f; i++) { if (done()) return true; Host.Frame(1f / 60f); }
            return done();
        }

        protected string Trace() { return File.ReadAllText(Path.Combine(Data, "vf-trace.txt")); }

        /// <summary>Runs the console player as a new user would, with its home in this test's folder.</summary>
        protected string Play(string input, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = Data;
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
