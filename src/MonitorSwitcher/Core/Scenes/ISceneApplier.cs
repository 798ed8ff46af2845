using MonitorSwitcher.Core.Profiles;

namespace MonitorSwitcher.Core.Scenes;

/// <summary>Writes a stored scene to the monitors; slow, so callers run it off the UI thread.</summary>
public interface ISceneApplier
{
    ProfileApplyResult Apply(string sceneName);
}
