using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>
/// What the mod's parts need from the plug-in: registering prefabs with the scene, and the folder
/// its own files (icons, models) lie in.
/// </summary>
internal interface IModHost
{
    void AddPrefabs(ZNetScene scene, params GameObject[] prefabs);
    string Folder { get; }
}
