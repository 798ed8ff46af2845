using MonitorSwitcher.Core.Ddc;
using MonitorSwitcher.Core.Icc;
using MonitorSwitcher.Core.Models;
using MonitorSwitcher.Core.Profiles;

namespace MonitorSwitcher.Core.Scenes;

/// <summary>Writes the settings of a scene's segment active now to the connected monitors, sets
/// their default ICC profiles, and remembers the scene as applied.</summary>
public sealed class SceneApplier : ISceneApplier
{
    private readonly ISceneService scenes;
    private readonly IDdcService ddc;
    private readonly ILastAppliedSceneStore lastScene;
    private readonly IIccProfileService icc;

    public SceneApplier(ISceneService scenes, IDdcService ddc, ILastAppliedSceneStore lastScene, IIccProfileService icc)
    {
        this.scenes = scenes;
        this.ddc = ddc;
        this.lastScene = lastScene;
        this.icc = icc;
    }

    public ProfileApplyResult Apply(string sceneName)
    {
        var scene = scenes.Read(sceneName);
        if (scene is null)
            return ProfileApplyResult.Failure($"The scene '{sceneName}' could not be read.");
        var index = SceneSchedule.ActiveVariantIndex(scene, TimeOnly.FromDateTime(DateTime.Now));
        var settings = index >= 0 ? scene.variants![index].monitors : scene.monitors;
        var problems = new List<string>();
        var written = 0;
        using (var session = ddc.OpenSession(true))
        {
            var monitors = session.Monitors.ToList();
            foreach (var stored in settings)
            {
                var monitor = FindMonitor(monitors, stored);
                if (monitor is null)
                {
                    problems.Add($"{stored.monitorFriendlyDevice ?? stored.monitorDevicePath} is not connected.");
                    continue;
                }
                Write(session, monitor, VcpCodes.Brightness, stored.brightness, "brightness", problems, ref written);
                Write(session, monitor, VcpCodes.Contrast, stored.contrast, "contrast", problems, ref written);
                Write(session, monitor, VcpCodes.ColorPreset, stored.colorPreset, "colour preset", problems, ref written);
                Write(session, monitor, VcpCodes.DisplayMode, stored.pictureMode, "picture mode", problems, ref written);
                if (stored.iccProfile is { } profile)
                {
                    if (icc.SetDefaultProfile(monitor.DevicePath, profile))
                        written++;
                    else
                        problems.Add($"{monitor.DisplayName} did not take the colour profile '{profile}'.");
                }
            }
        }
        if (written == 0)
            return ProfileApplyResult.Failure(problems.Count > 0
                ? string.Join(Environment.NewLine, problems)
                : "The scene holds no settings for any monitor.");
        lastScene.Set(sceneName);
        return ProfileApplyResult.Success(problems.Count > 0 ? string.Join(Environment.NewLine, problems) : null);
    }

    /// <summary>The connected monitor a stored entry names: by device path first, then by friendly name.</summary>
    internal static DdcMonitor? FindMonitor(IReadOnlyList<DdcMonitor> monitors, SceneMonitorSettings stored)
    {
        return monitors.FirstOrDefault(m => !string.IsNullOrEmpty(stored.monitorDevicePath) && m.DevicePath == stored.monitorDevicePath)
            ?? monitors.FirstOrDefault(m => !string.IsNullOrEmpty(stored.monitorFriendlyDevice) && m.FriendlyName == stored.monitorFriendlyDevice);
    }

    private static void Write(IDdcSession session, DdcMonitor monitor, byte code, uint? value, string what, List<string> problems, ref int written)
    {
        if (value is not { } v)
            return;
        if (session.TrySet(monitor, code, v) == DdcSetResult.Success)
            written++;
        else
            problems.Add($"{monitor.DisplayName} did not take the {what} {v}.");
    }
}
