using System.IO;
using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>
/// Reads the plug-in's icon files, PNG images in its icons folder named after what they show.
/// </summary>
internal static class Files
{
    private static Sprite blank;

    /// <summary>The icon file named after the prefab, else the fallback.</summary>
    internal static Sprite PrefabIcon(IModHost host, string prefabName, Sprite fallback) =>
        Load(host, prefabName) ?? fallback;

    /// <summary>The icon file of that name, else a blank, transparent placeholder.</summary>
    internal static Sprite Icon(IModHost host, string name) => Load(host, name) ?? Blank();

    private static Sprite Load(IModHost host, string name)
    {
        string folder = host?.Folder;
        if (string.IsNullOrEmpty(folder)) return null;
        string path = Path.Combine(folder, "icons", name + ".png");
        if (!File.Exists(path)) return null;
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false) { name = name };
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) return null;
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * .5f);
    }

    private static Sprite Blank()
    {
        if (blank != null) return blank;
        Texture2D texture = new(64, 64, TextureFormat.RGBA32, false) { name = "AlriRio blank icon" };
        texture.SetPixels32(new Color32[64 * 64]);
        texture.Apply();
        return blank = Sprite.Create(texture, new Rect(0, 0, 64, 64), Vector2.one * .5f);
    }
}
