// Stand-in for the Unity engine (UnityEngine): filled in by the stand-in work.
namespace UnityEngine { internal static class StandInAssembly { } }
