namespace Solrenia.AlriRio;

internal static class VehicleUse
{
    // A wooden knock when hitching, the rope sound when unhitching.
    internal static void HitchCue(Vagon wagon, bool attached) =>
        NativeAudio.Cue(attached ? "sfx_build_hammer_wood" : "sfx_grapplinghook_reload",
            wagon.transform.position, attached ? 0.3f : 0.25f);

    /// <summary>
    /// True while the game's own UI takes the keys: inventory, menu, text input or chat.
    /// </summary>
    internal static bool InputBlocked() =>
        InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
        || (Chat.instance != null && Chat.instance.HasFocus());
}
