namespace MonitorSwitcher.Core.Scenes;

/// <summary>Watches the clock for the last applied scene and raises <see cref="SegmentDue"/>, on a
/// pool thread, when the time crosses one of its segment boundaries.</summary>
public sealed class SceneScheduler
{
    private readonly ISceneService scenes;
    private readonly ILastAppliedSceneStore lastScene;
    private readonly object sync = new();
    private Timer? timer;
    private string? trackedScene;
    private int trackedIndex;

    public SceneScheduler(ISceneService scenes, ILastAppliedSceneStore lastScene)
    {
        this.scenes = scenes;
        this.lastScene = lastScene;
    }

    /// <summary>Raised with the scene's name when its active segment changes.</summary>
    public event Action<string>? SegmentDue;

    /// <summary>The time of day; tests set their own.</summary>
    internal Func<TimeOnly> Clock { get; init; } = () => TimeOnly.FromDateTime(DateTime.Now);

    public void Start()
    {
        lock (sync)
        {
            if (timer is not null)
                return;
            Rebaseline();
            // Checked four times a minute: a segment lands within seconds of its boundary.
            timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }
    }

    /// <summary>Takes the segment active now as already applied: after a manual apply or a
    /// profile switch the schedule waits for the next boundary.</summary>
    public void Poke()
    {
        lock (sync)
            Rebaseline();
    }

    /// <summary>Raises <see cref="SegmentDue"/> when the followed scene's active segment changed.</summary>
    internal void Tick()
    {
        string due;
        lock (sync)
        {
            var name = lastScene.Get();
            var index = ActiveIndex(name);
            if (name is null || name != trackedScene || index == trackedIndex)
            {
                (trackedScene, trackedIndex) = (name, index);
                return;
            }
            trackedIndex = index;
            due = name;
        }
        SegmentDue?.Invoke(due);
    }

    private void Rebaseline()
    {
        trackedScene = lastScene.Get();
        trackedIndex = ActiveIndex(trackedScene);
    }

    /// <summary>The active variant index, or -2 when there is no scene to follow.</summary>
    private int ActiveIndex(string? name)
        => name is not null && scenes.Read(name) is { } scene ? SceneSchedule.ActiveVariantIndex(scene, Clock()) : -2;
}
