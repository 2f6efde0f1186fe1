using System.Linq;
using UnityEngine;

namespace Megaron.Tests
{
    // What the player hears and sees: the sources playing a cue, and the texts the GUI drew in the last frame.
    static class Seen
    {
        public static AudioSource[] Sounds(string cue) => AudioSource.Playing.Where(s => s.clip.name == "Megaron_" + cue).ToArray();
        public static bool Playing(string cue) => Sounds(cue).Length > 0;
        public static string[] Hud() => GUI.LastFrame.Select(g => g.Text).ToArray();
    }
}
