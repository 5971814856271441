using System;
using System.IO;
using System.Linq;
using Solrenia.AlriRio;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriRio.Tests;

/// <summary>One stand-in game with the plug-in loaded as the example loads it, shared by all tests.</summary>
internal static class World
{
    internal static readonly StockGame Game;
    internal static Player Player;

    // Any first use of World, a helper method included, builds the world first.
    static World() => Game = Start();

    static StockGame Start()
    {
        // An earlier "Gunnr" release's config beside the loader's others: its FishSchools becomes the
        // default of the plug-in's own, new config file.
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "alririo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "gunnr.fishing.cfg"), "[Fishing]\nFishSchools = false\n");
        var game = StockGame.Build();
        new GameObject("BepInEx_Manager").AddComponent<AlriRioPlugin>();
        game.net.gameObject.SetActive(true);
        game.zoneSystem.gameObject.SetActive(true);
        game.objectDB.gameObject.SetActive(true);
        game.scene.gameObject.SetActive(true);
        Player = game.SpawnPlayer(new Vector3(-10f, 31f, 0f));
        FrameDriver.Step();
        return game;
    }

    /// <summary>The ground under (x, z), terrain edits included.</summary>
    internal static Vector3 Ground(float x, float z)
    {
        Heightmap.GetHeight(new Vector3(x, 0f, z), out float y);
        return new Vector3(x, y, z);
    }

    internal static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    /// <summary>Places a registered piece as the game places a built piece.</summary>
    internal static GameObject Place(string name, Vector3 position, Quaternion rotation = default) =>
        UnityEngine.Object.Instantiate(Prefab(name), position, rotation == default ? Quaternion.identity : rotation);

    internal static string LastMessage => Player.m_messages.LastOrDefault();
}
