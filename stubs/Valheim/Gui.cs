// Stand-in for the game's menu, text input and chat, written from the mod's calls.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static bool visible;
    public static bool IsVisible() => visible;
}

public class TextInput : MonoBehaviour
{
    public static bool visible;
    public static bool IsVisible() => visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    public void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}
