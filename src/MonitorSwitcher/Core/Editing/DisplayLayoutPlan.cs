using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Editing;

/// <summary>
/// A staged display arrangement. Every change keeps the layout one Windows accepts: the primary
/// desktop at 0,0 and every other desktop touching the rest without overlapping it.
/// </summary>
public sealed class DisplayLayoutPlan
{
    private readonly List<PlannedDisplay> displays;
    private List<SavedState> baseline;

    internal DisplayLayoutPlan(IEnumerable<PlannedDisplay> displays)
    {
        this.displays = displays.ToList();
        EnsurePrimary();
        baseline = SaveState();
    }

    /// <summary>Raised after every change to the plan, <see cref="Rebaseline"/> included.</summary>
    public event Action? Changed;

    public IReadOnlyList<PlannedDisplay> Displays => displays;

    /// <summary>Whether the plan differs from its baseline (the capture, the loaded profile or the
    /// last <see cref="Rebaseline"/>).</summary>
    public bool IsDirty => !SaveState().SequenceEqual(baseline);

    /// <summary>Whether an active display is one that is not plugged in.</summary>
    public bool HasOfflineActive => displays.Any(d => d.IsActive && d.IsOfflineHardware);

    public static DisplayLayoutPlan FromSnapshot(DisplaySystemSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var planned = snapshot.Displays.Select(Planned).ToList();
        // Displays showing one source form a clone, named after its first member.
        foreach (var clone in planned.Where(d => d.IsActive).GroupBy(d => d.Source.SourceGroup).Where(g => g.Count() > 1))
        {
            foreach (PlannedDisplay member in clone)
            {
                member.CloneGroupKey = clone.First().Key;
            }
        }
        return new DisplayLayoutPlan(planned);
    }

    /// <summary>A display as captured, on its own (clones are joined by the caller).</summary>
    internal static PlannedDisplay Planned(SnapshotDisplay source)
    {
        var display = new PlannedDisplay(source)
        {
            IsActive = source.IsActive,
            X = source.IsActive ? source.X : 0,
            Y = source.IsActive ? source.Y : 0,
            IsPrimary = source.IsActive && source.X == 0 && source.Y == 0,
            Rotation = source.Rotation,
            ScalePercent = source.Scale?.CurrentPercent,
            HdrEnabled = source.HdrEnabled,
        };
        if (source.IsActive && source.Width > 0)
        {
            (display.Width, display.Height, display.RefreshHz) = (source.Width, source.Height, source.RefreshHz);
        }
        else
        {
            // An inactive display keeps the mode extending it would give.
            SetMode(display, PreferredSize(source));
        }
        return display;
    }

    /// <summary>Moves a display (with its clone partners) and snaps it against the others.</summary>
    public void Move(string key, int x, int y)
    {
        if (Find(key) is not { IsActive: true } display)
        {
            return;
        }
        foreach (PlannedDisplay member in Members(display))
        {
            (member.X, member.Y) = (x, y);
        }
        Settle(GroupOf(display));
        OnChanged();
    }

    /// <summary>Gives a display a desktop of its own: an inactive one is switched on, a clone member
    /// is split off; either is placed to the right of the others.</summary>
    public void MakeExtend(string key)
    {
        if (Find(key) is not { } display || (display.IsActive && display.CloneGroupKey is null))
        {
            return;
        }
        Detach(display);
        if (!display.IsActive)
        {
            display.IsActive = true;
            if (display.Width == 0)
            {
                SetMode(display, PreferredSize(display.Source));
            }
        }
        var others = displays.Where(d => d.IsActive && d != display).ToList();
        PlannedDisplay? rightmost = others.OrderByDescending(d => d.X + d.Footprint.Width).FirstOrDefault();
        (display.X, display.Y) = rightmost is null ? (0, 0) : (rightmost.X + rightmost.Footprint.Width, rightmost.Y);
        Settle(display.Key);
        OnChanged();
    }

    /// <summary>Makes a display show the same desktop as another (active) one.</summary>
    public void DuplicateWith(string key, string otherKey)
    {
        if (Find(key) is not { } display || Find(otherKey) is not { IsActive: true } other
            || display == other || (display.IsActive && GroupOf(display) == GroupOf(other)))
        {
            return;
        }
        // A display that was the primary desktop on its own hands that role to the clone it joins.
        bool carryPrimary = display.IsActive && display.IsPrimary && display.CloneGroupKey is null;
        Detach(display);
        string group = GroupOf(other);
        other.CloneGroupKey = group;
        display.CloneGroupKey = group;
        display.IsActive = true;
        (display.X, display.Y) = (other.X, other.Y);
        display.IsPrimary = other.IsPrimary;
        if (carryPrimary)
        {
            MakeGroupPrimary(group);
        }

        // A clone shares one source mode: the partner's if the joining display lists it, else the
        // largest size both list.
        var members = Members(other).ToList();
        var common = members.Where(m => m.Source.Modes.Count > 0)
            .Select(m => m.Source.Modes.Select(mode => (mode.Width, mode.Height)).ToHashSet())
            .Aggregate((HashSet<(uint, uint)>?)null, (all, next) => all is null ? next : [.. all.Intersect(next)]);
        (uint Width, uint Height) size = (other.Width, other.Height);
        if (common is { Count: > 0 } && !common.Contains(size))
        {
            size = common.OrderByDescending(s => (long)s.Item1 * s.Item2).ThenByDescending(s => s.Item1).First();
        }
        foreach (PlannedDisplay member in members)
        {
            SetMode(member, size);
        }
        Settle(null);
        OnChanged();
    }

    /// <summary>Switches a display off; the last active display cannot be.</summary>
    public void Disconnect(string key)
    {
        if (Find(key) is not { IsActive: true } display || !displays.Any(d => d.IsActive && d != display))
        {
            return;
        }
        Detach(display);
        display.IsActive = false;
        display.IsPrimary = false;
        Settle(null);
        OnChanged();
    }

    /// <summary>Sets the resolution of a display and of its clone partners; each keeps its refresh
    /// rate when the new size offers it, else takes the highest one offered.</summary>
    public void SetResolution(string key, uint width, uint height)
    {
        if (Find(key) is not { } display || (display.Width == width && display.Height == height))
        {
            return;
        }
        foreach (PlannedDisplay member in display.IsActive ? Members(display) : [display])
        {
            SetMode(member, (width, height));
        }
        Settle(null);
        OnChanged();
    }

    public void SetRefresh(string key, uint hz)
    {
        if (Find(key) is not { } display || display.RefreshHz == hz)
        {
            return;
        }
        display.RefreshHz = hz;
        OnChanged();
    }

    public void SetOrientation(string key, CCDWrapper.DisplayConfigRotation rotation)
    {
        if (Find(key) is not { } display || display.Rotation == rotation)
        {
            return;
        }
        display.Rotation = rotation;
        Settle(null);
        OnChanged();
    }

    public void SetScale(string key, uint percent)
    {
        if (Find(key) is not { } display || display.ScalePercent == percent)
        {
            return;
        }
        display.ScalePercent = percent;
        OnChanged();
    }

    /// <summary>Makes an active display (with its clone partners) the primary one, at 0,0.</summary>
    public void SetPrimary(string key)
    {
        if (Find(key) is not { IsActive: true, IsPrimary: false } display)
        {
            return;
        }
        MakeGroupPrimary(GroupOf(display));
        Settle(null);
        OnChanged();
    }

    public void SetHdr(string key, bool enabled)
    {
        if (Find(key) is not { } display || display.HdrEnabled == enabled || (enabled && !display.Source.HdrSupported))
        {
            return;
        }
        display.HdrEnabled = enabled;
        OnChanged();
    }

    /// <summary>Takes the plan as it is now as its baseline, which clears <see cref="IsDirty"/>.</summary>
    public void Rebaseline()
    {
        baseline = SaveState();
        OnChanged();
    }

    /// <summary>The ways a display can be used: its own desktop, a duplicate of each other active,
    /// plugged-in display, or off (unless it is the only active one).</summary>
    public IReadOnlyList<ModeChoice> ModeChoicesFor(string key)
    {
        if (Find(key) is not { } display)
        {
            return [];
        }
        var choices = new List<ModeChoice>
        {
            new(ModeChoiceKind.Standalone, null, display.IsActive && display.CloneGroupKey is null, "Extend"),
        };
        foreach (PlannedDisplay other in displays.Where(d => d != display && d.IsActive && !d.IsOfflineHardware))
        {
            bool current = display.IsActive && display.CloneGroupKey is not null && GroupOf(display) == GroupOf(other);
            string name = string.IsNullOrWhiteSpace(other.Source.FriendlyName) ? "another display" : other.Source.FriendlyName;
            choices.Add(new ModeChoice(ModeChoiceKind.Clone, other.Key, current, "Duplicate with " + name));
        }
        if (!display.IsActive || displays.Any(d => d != display && d.IsActive))
        {
            choices.Add(new ModeChoice(ModeChoiceKind.Disconnected, null, !display.IsActive, "Disconnect"));
        }
        return choices;
    }

    private PlannedDisplay? Find(string key) => displays.Find(d => d.Key == key);

    private static string GroupOf(PlannedDisplay display) => display.CloneGroupKey ?? display.Key;

    private IEnumerable<PlannedDisplay> Members(PlannedDisplay display) =>
        displays.Where(d => d.IsActive && GroupOf(d) == GroupOf(display)).ToList();

    private void OnChanged() => Changed?.Invoke();

    private void MakeGroupPrimary(string group)
    {
        foreach (PlannedDisplay d in displays)
        {
            d.IsPrimary = d.IsActive && GroupOf(d) == group;
        }
    }

    /// <summary>Takes a display out of its clone; the rest keep their group (renamed if it was
    /// named after this display) and the primary role.</summary>
    private void Detach(PlannedDisplay display)
    {
        if (display.CloneGroupKey is not { } group)
        {
            return;
        }
        var rest = displays.Where(d => d != display && d.CloneGroupKey == group).ToList();
        display.CloneGroupKey = null;
        if (display.IsPrimary && rest.Count > 0)
        {
            display.IsPrimary = false;
        }
        foreach (PlannedDisplay member in rest)
        {
            member.CloneGroupKey = rest.Count == 1 ? null : group == display.Key ? rest[0].Key : group;
        }
    }

    private void EnsurePrimary()
    {
        var active = displays.Where(d => d.IsActive).ToList();
        if (active.Count > 0 && !active.Any(d => d.IsPrimary))
        {
            MakeGroupPrimary(GroupOf(active.OrderBy(d => Math.Abs((long)d.X) + Math.Abs((long)d.Y)).First()));
        }
    }

    /// <summary>Sets a size and the refresh rate to go with it.</summary>
    private static void SetMode(PlannedDisplay display, (uint Width, uint Height)? size)
    {
        if (size is not { } s)
        {
            return;
        }
        var rates = display.Source.Modes.Where(m => m.Width == s.Width && m.Height == s.Height).Select(m => m.RefreshHz).ToList();
        display.Width = s.Width;
        display.Height = s.Height;
        if (rates.Count > 0 && !rates.Contains(display.RefreshHz))
        {
            display.RefreshHz = rates.Max();
        }
    }

    private static (uint Width, uint Height)? PreferredSize(SnapshotDisplay source) =>
        source.PreferredResolution
        ?? (source.Modes.Count > 0
            ? source.Modes.OrderByDescending(m => (long)m.Width * m.Height).Select(m => (m.Width, m.Height)).First()
            : null);

    /// <summary>Moves every display to where <see cref="Arrange"/> puts it.</summary>
    private void Settle(string? movedGroup)
    {
        EnsurePrimary();
        foreach (var (display, at) in Arrange(movedGroup))
        {
            (display.X, display.Y) = at;
        }
    }

    /// <summary>The position of every active display as Windows needs them (what apply and save send).</summary>
    internal IReadOnlyDictionary<string, (int X, int Y)> SettledPositions() =>
        Arrange(null).ToDictionary(p => p.Display.Key, p => p.At);

    /// <summary>
    /// Lays the desktops out the way Windows needs them: the primary first, then each other desktop
    /// (the one just moved last) at the place nearest to where it is that touches those already
    /// placed along an edge without overlapping them; finally all are shifted so the primary sits at
    /// 0,0. A layout that already is one stays as it is.
    /// </summary>
    private List<(PlannedDisplay Display, (int X, int Y) At)> Arrange(string? movedGroup)
    {
        var groups = displays.Where(d => d.IsActive).GroupBy(GroupOf)
            .Select(g => new Desk(g.Key, g.ToList()))
            .ToList();
        if (groups.Count == 0)
        {
            return [];
        }
        Desk primary = groups.Find(g => g.Members.Any(m => m.IsPrimary)) ?? groups[0];
        Desk? moved = groups.Find(g => g.Key == movedGroup);
        var pending = groups.Where(g => g != moved).ToList();
        Desk seed = primary != moved || pending.Count == 0 ? primary : pending[0];
        pending.Remove(seed);
        var placed = new List<Rect> { seed.Rect };

        while (pending.Count > 0)
        {
            (Desk next, Rect at) = pending
                .Select(g => (g, at: Nearest(g.Rect, placed)))
                .OrderBy(p => Distance(p.g.Rect, p.at))
                .First();
            next.Rect = at;
            placed.Add(at);
            pending.Remove(next);
        }
        if (moved is not null && moved != seed)
        {
            moved.Rect = Nearest(moved.Rect, placed);
        }

        (int dx, int dy) = (-primary.Rect.X, -primary.Rect.Y);
        return groups
            .SelectMany(g => g.Members.Select(m => (m, (g.Rect.X + dx, g.Rect.Y + dy))))
            .ToList();
    }

    /// <summary>The position nearest to <paramref name="wanted"/> that touches a placed rectangle along
    /// an edge and overlaps none.</summary>
    private static Rect Nearest(Rect wanted, List<Rect> placed)
    {
        Rect best = wanted with { X = placed.Max(p => p.Right), Y = placed.MaxBy(p => p.Right)!.Y };
        long bestDistance = long.MaxValue;
        foreach (Rect p in placed)
        {
            int y = Math.Clamp(wanted.Y, p.Y - wanted.Height + 1, p.Bottom - 1);
            int x = Math.Clamp(wanted.X, p.X - wanted.Width + 1, p.Right - 1);
            foreach (Rect candidate in new[]
            {
                wanted with { X = p.Right, Y = y },
                wanted with { X = p.X - wanted.Width, Y = y },
                wanted with { X = x, Y = p.Bottom },
                wanted with { X = x, Y = p.Y - wanted.Height },
            })
            {
                long distance = Distance(wanted, candidate);
                if (distance < bestDistance && !placed.Any(candidate.Overlaps))
                {
                    (best, bestDistance) = (candidate, distance);
                }
            }
        }
        return best;
    }

    private static long Distance(Rect a, Rect b) =>
        ((long)a.X - b.X) * ((long)a.X - b.X) + ((long)a.Y - b.Y) * ((long)a.Y - b.Y);

    private List<SavedState> SaveState()
    {
        var states = new List<SavedState>();
        foreach (PlannedDisplay d in displays)
        {
            if (!d.IsActive)
            {
                states.Add(new SavedState(d.Key, false, null, 0, 0, false, 0, 0, 0, default, null, false));
                continue;
            }
            // A clone is named by its smallest key so renaming a group is no change.
            string group = Members(d).Select(m => m.Key).Min(StringComparer.Ordinal)!;
            states.Add(new SavedState(d.Key, true, group, d.X, d.Y, d.IsPrimary, d.Width, d.Height, d.RefreshHz,
                d.Rotation, d.ScalePercent, d.HdrEnabled));
        }
        return states;
    }

    private sealed record SavedState(
        string Key,
        bool IsActive,
        string? Group,
        int X,
        int Y,
        bool IsPrimary,
        uint Width,
        uint Height,
        uint RefreshHz,
        CCDWrapper.DisplayConfigRotation Rotation,
        uint? ScalePercent,
        bool HdrEnabled);

    private readonly record struct Rect(int X, int Y, int Width, int Height)
    {
        public int Right => X + Width;

        public int Bottom => Y + Height;

        public bool Overlaps(Rect other) =>
            X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;
    }

    /// <summary>One desktop: a display or a clone, with the rectangle it covers.</summary>
    private sealed class Desk(string key, List<PlannedDisplay> members)
    {
        public string Key { get; } = key;

        public List<PlannedDisplay> Members { get; } = members;

        public Rect Rect { get; set; } = new(
            members[0].X,
            members[0].Y,
            Math.Max(1, members.Max(m => m.Footprint.Width)),
            Math.Max(1, members.Max(m => m.Footprint.Height)));
    }
}
