// Stand-in for the Unity engine, written from the mod's calls.
namespace UnityEngine
{
    public enum KeyCode { None = 0, P = 112 }
}
