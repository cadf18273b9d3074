// Stand-ins for Valheim's Minimap and Terminal, which cannot be had here: the map's debug teleport and
// the console's goto command, both distant teleports of the local player.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DebugTeleport(Vector3 point)
    {
        Player.m_localPlayer.TeleportTo(point, Quaternion.identity, true);
    }
}

public class Terminal : MonoBehaviour
{
    /// <summary>
    /// Runs "goto X Z". Any other text teleports nobody and prints how to use the command.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 3 ||
            !string.Equals(words[0], "goto", StringComparison.OrdinalIgnoreCase) ||
            !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            Console.WriteLine("Usage: goto X Z");
            return;
        }

        Player.m_localPlayer.TeleportTo(new Vector3(x, 0f, z), Quaternion.identity, true);
    }
}
