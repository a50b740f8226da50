// Stand-in for the modding library: a piece manager that keeps the pieces by table and tab, a
// prefab manager that knows the game's prefabs, and the configs and attributes the mod uses.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored and the prefab is kept exactly as given, whereas Jotunn with
        /// true swaps the prefab's mock references for the game's real prefabs.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }
    }
}

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Tabs added for every table.</summary>
        public readonly List<string> Categories = new List<string>();
        /// <summary>Piece table, then tab, then its pieces in the order they were added.</summary>
        public readonly Dictionary<string, Dictionary<string, List<CustomPiece>>> Tables = new Dictionary<string, Dictionary<string, List<CustomPiece>>>();

        public void AddPieceCategory(string name)
        {
            if (!Categories.Contains(name))
                Categories.Add(name);
        }

        public void AddPieceCategory(string table, string name) => Tab(table, name);

        public void AddPiece(CustomPiece customPiece) =>
            Tab(customPiece.PieceConfig.PieceTable, customPiece.PieceConfig.Category).Add(customPiece);

        private List<CustomPiece> Tab(string table, string name)
        {
            if (!Tables.TryGetValue(table, out Dictionary<string, List<CustomPiece>> tabs))
                Tables[table] = tabs = new Dictionary<string, List<CustomPiece>>();
            if (!tabs.TryGetValue(name, out List<CustomPiece> pieces))
                tabs[name] = pieces = new List<CustomPiece>();
            return pieces;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnPrefabsRegistered;

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        /// <summary>The game's side: its prefabs become known by name.</summary>
        public void AddPrefab(GameObject prefab) => prefabs[prefab.name] = prefab;

        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

        /// <summary>The game's side: raised once its prefabs are registered.</summary>
        public static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
