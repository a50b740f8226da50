/*
 * Checks what loading the mod registers: one relic's prefab setup, the single Hammer table and its
 * configured tab, comfort values and groups, and recipes read from the config and written back to
 * it. All tests but the last share the one load World performs; the last runs the example as a
 * separate dotnet process with its own config.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorleTix;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class LoadingTests
{
    [Fact]
    public void BothPluginsRegisterEveryRelicOnceInTheConfiguredHammerTab()
    {
        Jotunn.Entities.CustomPiece dragon = World.Piece("RWS_Dragon_Statue");
        GameObject prefab = dragon.PiecePrefab;
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal(("piece_workbench", "Dragon Statue (Animated+Saddle)", "A Syrino statue relic.", "RWS_Dragon_Statue"),
            (dragon.PieceConfig.CraftingStation, piece.m_name, piece.m_description, piece.m_icon.name));
        ZNetView view = prefab.GetComponent<ZNetView>();
        Assert.True(view.m_persistent && view.m_syncInitialScale && !view.IsValid());
        Assert.NotNull(prefab.GetComponent<ZSyncTransform>());
        Assert.NotNull(prefab.GetComponent<WearNTear>());
        // Assert.Single fails on a duplicated Hammer table or Relics tab, which is the tab name
        // World writes into the config.
        var tabs = Assert.Single(PieceManager.Instance.Tables, table => table.Key == "Hammer").Value;
        var pieces = Assert.Single(tabs, tab => tab.Key == "Relics").Value;
        // Sequence equality also checks order, so the tab must hold each registration once and in
        // registration order.
        Assert.Equal(RelicRegistrar.AllRegistrations.Select(r => r.PrefabName), pieces.Select(p => p.PiecePrefab.name));
    }

    [Fact]
    public void ThronesAndBustsGiveComfortEachInItsOwnGroup()
    {
        Piece Of(string name) => World.Piece(name).PiecePrefab.GetComponent<Piece>();
        Piece[] thrones = new[] { "RWS_Odin_On_Throne", "RWS_The_Golden_Throne", "RWS_The_Grey_Throne", "RWS_The_White_Throne", "RWS_The_Black_Throne" }.Select(Of).ToArray();
        Piece[] elevated = thrones.Concat(new[] { Of("RWS_Werewolf_Bust"), Of("RWS_Horse_Bust") }).ToArray();
        Assert.All(elevated, piece => Assert.Equal(1, piece.m_comfort));
        Assert.Single(thrones.Select(piece => piece.m_comfortGroup).Distinct());
        // Five thrones sharing one group but three groups overall means each bust has a group of
        // its own, apart from the thrones and from each other.
        Assert.Equal(3, elevated.Select(piece => piece.m_comfortGroup).Distinct().Count());
        Assert.DoesNotContain(Piece.ComfortGroup.None, elevated.Select(piece => piece.m_comfortGroup));
        Assert.Equal((0, Piece.ComfortGroup.None), (Of("RWS_Lion_Statue").m_comfort, Of("RWS_Lion_Statue").m_comfortGroup));
    }

    [Fact]
    public void RecipesComeFromTheConfigFile()
    {
        string Recipe(string name) => string.Join(", ", World.Piece(name).PieceConfig.Requirements.Select(r => $"{r.Item}:{r.Amount}"));
        // World wrote Wood:5; Stone:x, :2,Iron:3 here, so the entry with no number and the one
        // with no item drop, and semicolon and comma both act as separators.
        Assert.Equal("Wood:5, Iron:3", Recipe("RWS_Heimdall_Armour"));
        Assert.Equal("Stone:40, RWc_Deer:40", Recipe("RWS_Lion_Statue"));
        // World wrote Coins:1 here and RWc_Deer:1 for the medal, yet neither recipe is used.
        Assert.Equal("RWc_Deer:1", Recipe("RWS_Horse_Bust"));
        Assert.Equal("Stone:5, RWc_Snake:4", Recipe("RWS_Medal_Cthulhu"));
        // Afterwards the file holds the recipes in use, including the dragon's, which World never
        // wrote.
        string file = File.ReadAllText(World.ConfigPath);
        Assert.Contains("RWS_Horse_Bust = RWc_Deer:1\n", file);
        Assert.Contains("RWS_Medal_Cthulhu = Stone:5, RWc_Snake:4\n", file);
        Assert.Contains("RWS_Dragon_Statue = RWc_Raven:1\n", file);
    }

    [Fact]
    public void TheExampleInItsOwnFolderFallsBackToSyrinoForABlankTab()
    {
        string folder = Directory.CreateTempSubdirectory("dorletix-example-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "welderel.DorleTix.cfg"), "[General]\nCustomHammerTab =   \n");
        // A separate process is needed because the mod loads once per process, and its working
        // directory holds a config whose tab value is only spaces.
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" RWS_Werewolf NoSuchPiece")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true
        };
        using Process example = Process.Start(start);
        // Reading all output before WaitForExit keeps the child from blocking on a full output
        // pipe.
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        Assert.Contains("Hammer / Syrino: 33 pieces", output);
        Assert.Contains("clip werewolf_skeleton_howl starts", output);
        Assert.Contains("NoSuchPiece is not a registered piece.", output);
    }
}
