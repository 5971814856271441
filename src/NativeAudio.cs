using UnityEngine;

namespace Solrenia.AlriRio;

internal static class NativeAudio
{
    /// <summary>
    /// Plays the game's sound prefab of that name at position and volume. Unknown names and a
    /// missing scene play nothing.
    /// </summary>
    internal static void Cue(string sound, Vector3 position, float volume)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene != null ? scene.GetPrefab(sound) : null;
        if (prefab == null) return;
        GameObject cue = Object.Instantiate(prefab, position, Quaternion.identity);
        foreach (AudioSource source in cue.GetComponentsInChildren<AudioSource>(true))
            source.volume = volume;
    }
}
