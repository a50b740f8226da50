// The start of the mod here: this program plays the mod loader's and the game's part, and no more.
// It loads the mod, prints the hammer menu, then places each piece named on the command line,
// uses it and prints what is seen and heard.
using System;
using System.Linq;
using BepInEx;
using DorleTix;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public static class Host
{
    /// <summary>The game's effect prefabs, then every plugin class of the mod, DorleTixPlugin first.</summary>
    public static void Load()
    {
        foreach (string effect in new[] { "sfx_build_hammer_stone", "sfx_build_hammer_metal", "sfx_rock_destroyed", "vfx_destroyed" })
            PrefabManager.Instance.AddPrefab(new GameObject(effect));
        // OrderBy sorts false before true, so DorleTixPlugin, the only type giving false, comes
        // first, and the stable sort keeps the other plugins in GetTypes order.
        foreach (Type plugin in typeof(DorleTixPlugin).Assembly.GetTypes()
                     .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type))
                     .OrderBy(type => type != typeof(DorleTixPlugin)))
            new GameObject(plugin.Name).AddComponent(plugin);
        // Raised only after every plugin component has been added.
        PrefabManager.RaisePrefabsRegistered();
    }

    /// <summary>
    /// Searches every tab of every table in turn and returns the first piece whose prefab name
    /// matches exactly and case-sensitively, or null; Main reports that null as an unregistered
    /// name.
    /// </summary>
    public static CustomPiece Find(string prefabName) =>
        PieceManager.Instance.Tables.Values.SelectMany(tabs => tabs.Values).SelectMany(pieces => pieces)
            .FirstOrDefault(piece => piece.PiecePrefab.name == prefabName);

    /// <summary>What the player looks at: the "Interaction" child, else a child with a collider.</summary>
    public static GameObject LookedAt(GameObject placed) =>
        placed.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(o => o.name == "Interaction")
        ?? placed.GetComponentsInChildren<BoxCollider>(true).Select(c => c.gameObject).FirstOrDefault(o => o != placed)
        ?? placed;

    /// <summary>
    /// Joins prefab names with " + ", so two effects print as "a + b" and an empty list prints
    /// nothing.
    /// </summary>
    public static string Effects(EffectList effects) =>
        string.Join(" + ", effects.m_effectPrefabs.Select(effect => effect.m_prefab.name));

    /// <summary>
    /// Each line is printed and then the list is cleared, so each call shows only what happened
    /// since the previous one.
    /// </summary>
    private static void PrintSeen()
    {
        foreach (string line in UnityEngine.Time.Seen)
            Console.WriteLine("    " + line);
        UnityEngine.Time.Seen.Clear();
    }

    public static void Main(string[] args)
    {
        Load();
        foreach (var table in PieceManager.Instance.Tables)
        {
            foreach (var tab in table.Value)
            {
                Console.WriteLine($"{table.Key} / {tab.Key}: {tab.Value.Count} pieces");
                foreach (CustomPiece custom in tab.Value)
                {
                    Piece piece = custom.PiecePrefab.GetComponent<Piece>();
                    // Gives, for example, "Wood:5, Stone:2" for two requirements.
                    string recipe = string.Join(", ", custom.PieceConfig.Requirements.Select(r => $"{r.Item}:{r.Amount}"));
                    Console.WriteLine($"  {custom.PiecePrefab.name} \"{piece.m_name}\": {recipe} at {custom.PieceConfig.CraftingStation}; "
                        + $"comfort {piece.m_comfort} ({piece.m_comfortGroup}); place {Effects(piece.m_placeEffect)}; "
                        + $"destroy {Effects(custom.PiecePrefab.GetComponent<WearNTear>().m_destroyedEffect)}");
                }
            }
        }

        // This one object is the user for every interaction below.
        Humanoid player = new GameObject("Player").AddComponent<Humanoid>();
        foreach (string name in args)
        {
            CustomPiece custom = Find(name);
            if (custom == null)
            {
                Console.WriteLine($"{name} is not a registered piece.");
                continue;
            }

            Console.WriteLine($"Placing {name}:");
            GameObject placed = UnityEngine.Object.Instantiate(custom.PiecePrefab, Vector3.zero, Quaternion.identity);
            // Printed before any interaction, so this batch holds only what placing the piece
            // reported.
            PrintSeen();
            GameObject target = LookedAt(placed);
            // Shows "(none)" when the target carries no Hoverable.
            Console.WriteLine($"  Hover ({target.name}): {target.GetComponent<Hoverable>()?.GetHoverText() ?? "(none)"}");
            Interactable usable = target.GetComponent<Interactable>();
            // A single plain press with hold and alt false; Interact is called only when the
            // target has an Interactable.
            Console.WriteLine(usable != null && usable.Interact(player, false, false) ? "  E: used" : "  E: nothing to use");
            // Advancing five seconds runs the stops and delayed destroys that fall due in that
            // time, so their reports appear in the next printed batch.
            UnityEngine.Time.Advance(5f);
            PrintSeen();
        }
    }
}
