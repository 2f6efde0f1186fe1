// The example: starts the host, then reads one command a line from standard input until `quit` or its end.
using System;
using System.Globalization;
using System.Linq;
using Megaron.Example;
using UnityEngine;

// Makes number output use "." decimals to match the invariant parsing of the commands.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// Disposed when input ends or on quit, which is where engine-message errors from the session are
// thrown.
using var host = new MegaronHost();
for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    if (words[0] == "quit") break;
    // A lone "rider" is not a prefix and falls through to the unknown-command line.
    bool rider = words[0] == "rider" && words.Length > 1;
    if (rider) words = words.Skip(1).ToArray();
    // A missing word throws IndexOutOfRangeException and a malformed one FormatException; the
    // catch below reports both.
    float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    try
    {
        switch (words[0])
        {
            case "frames": host.Frames(int.Parse(words[1])); break;
            case "press": host.Press(words[1], rider); break;
            case "hold": host.Hold(words[1], rider); break;
            case "release": host.Release(words[1], rider); break;
            case "move": host.Move(F(1), F(2), rider); break;
            case "aim": host.Aim(new Vector3(F(1), F(2), F(3)), rider); break;
            case "mouse": host.Mouse(F(1), F(2)); break;
            case "scroll": host.Scroll(F(1)); break;
            case "spawn" when words[1] == "ramp": host.SpawnRamp(new Vector3(F(2), F(3), F(4)), F(5)); break;
            case "spawn": host.Spawn(words[1], new Vector3(F(2), F(3), F(4)), words.Length > 5 ? F(5) : 1f); break;
            case "health": host.Health(F(1)); break;
            // Every word between the command and the last is joined with single spaces into
            // SECTION/KEY, so a key may contain spaces but the value cannot: "set Hull Size/Scale
            // 1.5" sets "Hull Size/Scale" to "1.5".
            case "set": Console.WriteLine(host.Set(string.Join(" ", words[1..^1]), words[^1])); break;
            case "options": Console.Write(host.Options()); break;
            case "status": Console.Write(host.Status()); break;
            default: Console.WriteLine("Unknown command: " + line); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidOperationException)
    {
        Console.WriteLine($"Bad command '{line}': {e.Message}");
    }
}
