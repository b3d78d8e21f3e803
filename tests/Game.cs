using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Il2CppFishNet;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The mods loaded once, as the example loads them, into a game folder whose settings still carry 1.0.x values.</summary>
public sealed class GameFixture
{
    public static readonly List<string> Log = new();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "bodyshop-tests-" + Guid.NewGuid().ToString("N"));

    public GameFixture()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "UserData"));
        File.WriteAllText(Path.Combine(Folder, "UserData", "MelonPreferences.cfg"),
            "[MarcosBodyshop]\nPrice_engine_1 = 500\nPrice_paint_factory = 120\nNitroRechargeSeconds = 30.0\n");
        MelonLogger.Logged += Log.Add;
        World.Start(Folder, null);
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>Each test starts in a freshly built world, as host, with the menu closed.</summary>
[Collection("game")]
public abstract class GameTest
{
    protected readonly GameFixture Game;

    protected GameTest(GameFixture game)
    {
        Game = game;
        InstanceFinder.IsServer = true;
        World.Run("scene Menu");
        World.Run("scene Main");
        World.Seen.Clear();
        GameFixture.Log.Clear();
    }

    /// <summary>Runs the commands and returns what the player saw or heard meanwhile.</summary>
    protected static List<string> Do(params string[] commands)
    {
        var from = World.Seen.Count;
        foreach (var c in commands) World.Run(c);
        return World.Seen.Skip(from).ToList();
    }

    /// <summary>Opens the bodyshop through Marco's choice.</summary>
    protected static List<string> Open() => Do("choose Pimp my ride");

    protected static string Answer(List<string> seen) =>
        seen.Last(l => l.StartsWith("page answer: ")).Substring("page answer: ".Length);

    protected static bool Logged(string part) => GameFixture.Log.Any(l => l.Contains(part));
}
