using MonitorSwitcher.Core.Models;

namespace MonitorSwitcher.Core.Ddc;

/// <summary>The MCCS names of the enumerated values of the colour preset and display mode codes.</summary>
public static class VcpValueNames
{
    private static readonly string[] ColorPresets =
    [
        "", "sRGB", "Native", "4000 K", "5000 K", "6500 K", "7500 K", "8200 K", "9300 K",
        "10000 K", "11500 K", "User 1", "User 2", "User 3",
    ];

    private static readonly string[] DisplayModes =
    [
        "Standard", "Productivity", "Mixed", "Movie", "User defined", "Games", "Sports",
        "Professional", "Standard (medium power)", "Standard (low power)", "Demonstration",
    ];

    /// <summary>The label for a value, or its hex form when MCCS gives it no name.</summary>
    public static string For(byte code, uint value)
    {
        var names = code switch
        {
            VcpCodes.ColorPreset => ColorPresets,
            VcpCodes.DisplayMode => DisplayModes,
            _ => [],
        };
        if (value < names.Length && names[value].Length > 0)
            return names[value];
        if (code == VcpCodes.DisplayMode && value == 0xF0)
            return "Dynamic contrast";
        return $"0x{value:X2}";
    }
}
