// Stand-in for Windows: the simulated desktop behind the managed replacements of the Win32
// declarations in this folder. Its state is a JSON file (MONITORSWITCHER_WIN32_STATE, else the
// default-state.json copied beside the program); every change is written back to that file.
using System.Text.Json;

namespace MonitorSwitcher.Core.Interop;

/// <summary>The simulated desktop: monitors, the active configuration and shell settings.</summary>
internal static partial class Win32Host
{
    public const string StateVariable = "MONITORSWITCHER_WIN32_STATE";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static HostState? state;

    /// <summary>Guards every read and write of <see cref="State"/>.</summary>
    public static readonly object Sync = new();

    public static string StatePath { get; private set; } =
        Environment.GetEnvironmentVariable(StateVariable) is { Length: > 0 } path
            ? path
            : Path.Combine(AppContext.BaseDirectory, "win32-state.json");

    public static HostState State
    {
        get
        {
            lock (Sync)
            {
                return state ??= JsonSerializer.Deserialize<HostState>(File.ReadAllText(StatePath), Json)
                    ?? new HostState();
            }
        }
    }

    /// <summary>Points the stand-in at another state file (tests use their own copy).</summary>
    public static void Load(string path)
    {
        lock (Sync)
        {
            StatePath = path;
            state = null;
        }
    }

    /// <summary>Writes the state back so a restart and a second query see what was applied.</summary>
    public static void Save()
    {
        lock (Sync)
        {
            File.WriteAllText(StatePath, JsonSerializer.Serialize(State, Json));
        }
    }

    /// <summary>One line for what the shell would show.</summary>
    public static void Print(string line)
    {
        lock (Sync)
        {
            Console.Out.WriteLine("[win32] " + line);
            Console.Out.Flush();
            Printed?.Invoke(line);
        }
    }

    /// <summary>Raised for each printed line (tests read it).</summary>
    public static event Action<string>? Printed;

    public static SimMonitor? Monitor(uint targetId) => State.Monitors.Find(m => m.TargetId == targetId);
}

internal sealed class HostState
{
    public List<SimMonitor> Monitors { get; set; } = [];

    /// <summary>The active configuration: one path per lit target; clones share a source id.</summary>
    public List<SimPath> Paths { get; set; } = [];

    /// <summary>ICC profile file names installed in the colour directory.</summary>
    public List<string> IccProfiles { get; set; } = [];

    /// <summary>HKCU\Software\Microsoft\Windows\CurrentVersion\Run values.</summary>
    public Dictionary<string, string> RunValues { get; set; } = [];

    /// <summary>SystemUsesLightTheme of the taskbar.</summary>
    public bool LightTaskbar { get; set; }

    /// <summary>The Run key is locked by policy: writes are refused with access denied.</summary>
    public bool RunKeyLocked { get; set; }

    /// <summary>Work area of the primary monitor, in physical pixels, for popups.</summary>
    public int WorkAreaBottomInset { get; set; } = 48;
}

internal sealed class SimMonitor
{
    public string DevicePath { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public uint AdapterLowPart { get; set; } = 0x1234;
    public int AdapterHighPart { get; set; }
    public uint TargetId { get; set; }
    public bool Connected { get; set; } = true;
    public List<SimMode> Modes { get; set; } = [];
    public SimMode? PreferredMode { get; set; }
    public bool HdrSupported { get; set; }
    public bool HdrEnabled { get; set; }

    /// <summary>The DPI scale steps offered, in percent, and the recommended one.</summary>
    public List<uint> ScaleSteps { get; set; } = [100];
    public uint RecommendedScale { get; set; } = 100;
    public uint Scale { get; set; } = 100;

    /// <summary>Whether the monitor answers DDC/CI.</summary>
    public bool Ddc { get; set; }

    /// <summary>The MCCS capabilities string it reports.</summary>
    public string Capabilities { get; set; } = string.Empty;

    /// <summary>VCP features by code ("10", "12", "14", "DC" in hex).</summary>
    public Dictionary<string, SimVcp> Vcp { get; set; } = [];

    /// <summary>The monitor's default ICC profile (file name), if any.</summary>
    public string? IccDefault { get; set; }
}

internal sealed class SimMode
{
    public uint Width { get; set; }
    public uint Height { get; set; }
    public uint RefreshHz { get; set; }
}

internal sealed class SimVcp
{
    public uint Current { get; set; }
    public uint Maximum { get; set; }
}

internal sealed class SimPath
{
    public uint TargetId { get; set; }
    public uint SourceId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public uint Width { get; set; }
    public uint Height { get; set; }
    public uint RefreshHz { get; set; }

    /// <summary>DISPLAYCONFIG_ROTATION: 1 identity, 2 = 90, 3 = 180, 4 = 270.</summary>
    public uint Rotation { get; set; } = 1;
}
