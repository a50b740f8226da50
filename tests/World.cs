using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The mod loads once per process, as the example loads it, from one config file that holds
/// every case the tests read.
/// </summary>
internal static class World
{
    private static readonly string folder = Directory.CreateTempSubdirectory("dorletix-tests-").FullName;
    private static float placedAt;

    static World()
    {
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(ConfigPath, string.Join("\n",
            "[General]", "CustomHammerTab = Relics",
            "[Rune Rock Sounds]", "RWS_Statue_RuneRock1 = false",
            "[Recipes]", "RWS_Heimdall_Armour = Wood:5; Stone:x, :2,Iron:3", "RWS_Lion_Statue = Stone:x, :2",
            "RWS_Horse_Bust = Coins:1", "RWS_Medal_Cthulhu = RWc_Deer:1"));
        Directory.SetCurrentDirectory(folder);
        Host.Load();
    }

    public static string ConfigPath => Path.Combine(folder, "BepInEx", "config", "welderel.DorleTix.cfg");

    public static CustomPiece Piece(string prefabName) => Host.Find(prefabName);

    public static GameObject Place(string prefabName)
    {
        CustomPiece piece = Piece(prefabName);
        UnityEngine.Time.Seen.Clear();
        placedAt = UnityEngine.Time.time;
        return Object.Instantiate(piece.PiecePrefab, Vector3.zero, Quaternion.identity);
    }

    /// <summary>What was seen and heard since the last Place, timed from that moment.</summary>
    public static string[] Seen() => UnityEngine.Time.Seen.Select(line =>
    {
        string[] parts = line.Split(" s  ", 2);
        double at = double.Parse(parts[0], CultureInfo.InvariantCulture) - placedAt;
        return at.ToString("0.000", CultureInfo.InvariantCulture) + " " + parts[1];
    }).ToArray();
}
