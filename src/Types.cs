using System.IO;
using UnityEngine;

namespace Voidforged
{
    /// <summary>Where a run stands; a new RunManager starts in the hangar.</summary>
    public enum RunState { Hangar, Running, LevelUp, Extracted, Dead }

    /// <summary>The level-up upgrades, in the order RunManager.RollUpgrades lists them.</summary>
    public enum UpgradeId
    {
        Damage, FireRate, ExtraProjectile, MoveSpeed, PickupRadius, MaxHealth, Pierce, ProjSpeed,
        DashCooldown, Magnetism, CritMatrix, Overclock, ExplosiveRounds, ChainLightning, VampiricPlating, OrbitalSentry
    }

    /// <summary>How rare a level-up card is; relics also wait for a bank unlock.</summary>
    public enum Rarity { Common, Rare, Relic }

    /// <summary>The permanent forge modules bought in the hangar.</summary>
    public enum ForgeId { Hull, Damage, Speed, Magnet, Dash, Insurance }

    /// <summary>One level-up card as offered and drawn.</summary>
    public class UpgradeOption
    {
        public UpgradeId Id;
        public string Glyph;
        public string Title;
        public string Desc;
        public Rarity Rarity;
    }

    /// <summary>Run trace: vf-trace.txt in the data folder, each line stamped with unscaled time.</summary>
    public static class Trace
    {
        static string _path;

        public static void Log(string line)
        {
            string path = Path.Combine(Application.persistentDataPath, "vf-trace.txt");
            // The first line of a launch (or of a new data folder) starts the file afresh.
            if (path != _path) { _path = path; File.WriteAllText(path, ""); }
            File.AppendAllText(path, Time.unscaledTime.ToString("0.00") + " " + line + "\n");
        }
    }
}
