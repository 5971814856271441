using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>
/// The class the loader adds. Awake binds the config and applies every patch; each part's Apply
/// reaches the smaller parts it needs.
/// </summary>
[BepInPlugin(Id, "AlriRio", "1.0.0")]
public sealed class AlriRioPlugin : BaseUnityPlugin, IModHost
{
    public const string Id = "solrenia.alririo";

    public string Folder => Path.GetDirectoryName(typeof(AlriRioPlugin).Assembly.Location);

    private void Awake()
    {
        Harmony harmony = new Harmony(Id);
        EarlyFishing.Apply(harmony, this);
        FishingSchools.Apply(harmony, Config);
        FarmWagons.Apply(Id, this, Config);
        SurtlingTools.Apply(Id, this);
    }

    /// <summary>
    /// The scene's GetPrefab looks prefabs up by their name's stable hash, so each goes into both
    /// lists; a prefab already listed is not added twice.
    /// </summary>
    public void AddPrefabs(ZNetScene scene, params GameObject[] prefabs)
    {
        foreach (GameObject prefab in prefabs)
        {
            if (prefab == null) continue;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }
}
