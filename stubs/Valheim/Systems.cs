// Stand-in for the game's small shared systems (names, text, keys, effects), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the string's UTF-16 units: the same on every run and every machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class Utils
{
    /// <summary>"Rock_4(Clone)" and "Rock_4 (2)" both give "Rock_4".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end < 0 ? name : name.Substring(0, end);
    }
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => new Vector2(v1.x - v0.x, v1.z - v0.z).magnitude;
}

public class Localization
{
    public static readonly Localization instance = new();
    readonly Dictionary<string, string> m_keys = new()
    {
        ["Use"] = "E", ["Block"] = "Mouse 2", ["SecondaryAttack"] = "Mouse 3",
    };
    /// <summary>Puts the bound key's name for each $KEY_ name; other text stays as it is.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$KEY_(\w+)", m => m_keys.TryGetValue(m.Groups[1].Value, out string key) ? key : m.Groups[1].Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }
}

/// <summary>Keys held down; the host presses and releases them with SetKey.</summary>
public static class ZInput
{
    static readonly HashSet<KeyCode> s_held = new();
    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static void SetKey(KeyCode key, bool held) { if (held) s_held.Add(key); else s_held.Remove(key); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public void Awake() => instance = this;
    /// <summary>A world without difficulty modifiers drops the amount as given.</summary>
    public int ScaleDrops(GameObject drop, int amount) => amount;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos) => Create(basePos, Quaternion.identity);
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new();
        foreach (EffectData effect in m_effectPrabs)
        {
            if (effect?.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent);
            go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>A sound effect object: plays one of its clips through its AudioSource when it wakes.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];

    public void Awake()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source == null || m_audioClips.Length == 0) return;
        source.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        source.Play();
    }
}
