/*
 * Reads the type and color of the player's land brush, limiting both to the ranges the native
 * reform accepts, so foundation work paints the same way as the player's brush.
 */
using System;

namespace AutoMiner;

/// <summary>Native axis-tile flatten paints using the player's current Land-brush state.</summary>
internal static class FoundationStyle
{
    internal const int NativeNoDecal = 7;

    internal static (int Type, int Color) Read(Player player) =>
        ReadTool(player?.controller?.actionBuild?.reformTool);

    internal static (int Type, int Color) ReadTool(BuildTool_Reform tool)
    {
        if (tool != null)
        {
            int type = tool.brushType;
            int color = tool.brushColor;
            // A type outside 1 to 7 becomes NativeNoDecal and a color outside 0 to 31 becomes 0;
            // brushType 0 yields (7, color).
            return (type is >= 1 and <= 7 ? tool.brushType : NativeNoDecal,
                    color is >= 0 and <= 31 ? tool.brushColor : 0);
        }

        return (NativeNoDecal, 0);
    }
}
