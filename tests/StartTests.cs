/*
 * Checks that the plugin has bound its config with the expected defaults and written them to its
 * config file. It also checks that every listed game method carries a Harmony patch owned by the
 * plugin's Id.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Solrenia.AlriRio;
using Xunit;

namespace AlriRio.Tests;

public class StartTests
{
    [Fact]
    public void A1_AwakeBindsTheConfigAndAppliesEveryPatch()
    {
        // The value is thrown away. Only the getter's side effect of bringing the game up matters
        // to the checks below.
        _ = World.Game;
        // These private static fields are looked up by name at run time, so renaming one fails
        // here rather than at compile time.
        var schools = AccessTools.StaticFieldRefAccess<ConfigEntry<bool>>(typeof(FishingSchools), "enabled");
        var implement = AccessTools.StaticFieldRefAccess<ConfigEntry<KeyboardShortcut>>(typeof(FarmWagons), "alternateImplement");
        Assert.False(schools.DefaultValue);
        Assert.Equal(UnityEngine.KeyCode.P, implement.Value.MainKey);
        var file = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, AlriRioPlugin.Id + ".cfg"));
        Assert.Contains("AlternateImplement = P", file);

        // Keys are DeclaringType.Name plus the method name, so overloads merge into one key and
        // nested ItemData shows up without ItemDrop.
        var patched = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(AlriRioPlugin.Id))
            .Select(method => method.DeclaringType.Name + "." + method.Name).ToHashSet();
        foreach (var method in new[]
        {
            "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "ZNetScene.Awake", "Ship.RPC_Forward", "Ship.CustomFixedUpdate",
            "SpawnSystem.Spawn", "SpawnSystem.Awake", "Fish.Awake", "Fish.RandomizeWaypoint", "Vagon.Awake",
            "Vagon.GetHoverText", "Vagon.AttachTo", "Vagon.Detach", "Vagon.Interact", "Player.Update",
            "Player.SetControls", "ZoneSystem.Start", "Pickable.Awake", "CraftingStation.GetExtentionCount",
            "SEMan.ModifySwimStaminaUsage", "SEMan.ModifyRunStaminaDrain", "TerrainComp.Awake",
            "Destructible.Awake", "ItemDrop.Awake", "ItemData.GetTooltip",
        })
            Assert.Contains(method, patched);
    }
}
