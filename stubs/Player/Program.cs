// The console player: plays the Unity player's part. It boots the game on the engine stand-in, then
// reads one command a line from standard input and runs frames at 60 a second as they ask.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Player
{
    /// <summary>Boots the game and turns typed commands into frames, keys and clicks.</summary>
    public static class Program
    {
        const string Usage = "commands: wait S | hold KEY S | press KEY | mouse X Y | click X Y | screen | quit";

        public static void Main()
        {
            // PlayerPrefs live under the home folder, as with the real player.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".arena-data");
            Host.Boot(data, 1600, 900, typeof(Voidforged.RunManager).Assembly);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "quit") break;
                string error = Do(w);
                if (error != null) Console.WriteLine("? " + line.Trim() + ": " + error);
            }
            // The real player writes PlayerPrefs out on quit.
            PlayerPrefs.Save();
        }

        // Carries out one command; returns what was wrong with it, or null.
        static string Do(string[] w)
        {
            float a = 0f, b = 0f;
            KeyCode key = KeyCode.None;
            switch (w[0])
            {
                case "wait":
                    if (w.Length != 2 || !Seconds(w[1], out a)) return "wait S (seconds)";
                    Host.Run(a);
                    return null;
                case "hold":
                    if (w.Length != 3 || !Key(w[1], out key) || !Seconds(w[2], out a)) return "hold KEY S (a KeyCode name, seconds)";
                    Host.Press(key);
                    Host.Run(a);
                    Host.Release(key);
                    return null;
                case "press":
                    if (w.Length != 2 || !Key(w[1], out key)) return "press KEY (a KeyCode name)";
                    Host.Press(key);
                    Host.Frame(1f / 60f);
                    Host.Release(key);
                    return null;
                case "mouse":
                case "click":
                    if (w.Length != 3 || !Num(w[1], out a) || !Num(w[2], out b)) return w[0] + " X Y (GUI pixels, origin top-left)";
                    if (w[0] == "mouse") Host.MoveMouse(a, b);
                    else Host.Click(a, b);
                    return null;
                case "screen":
                    foreach (var (r, text) in Host.Labels)
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0:0.#},{1:0.#},{2:0.#},{3:0.#}] {4}", r.x, r.y, r.width, r.height, text));
                    return null;
            }
            return "unknown command; " + Usage;
        }

        static bool Num(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && float.IsFinite(v);
        static bool Seconds(string s, out float v) => Num(s, out v) && v >= 0f;

        // A KeyCode name such as W, Space or Alpha1; the name must read back the same, so numbers and lists are refused.
        static bool Key(string s, out KeyCode key) =>
            Enum.TryParse(s, true, out key) && key != KeyCode.None && string.Equals(key.ToString(), s, StringComparison.OrdinalIgnoreCase);
    }
}
