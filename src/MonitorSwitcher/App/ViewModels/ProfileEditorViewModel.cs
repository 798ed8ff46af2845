/*
 * Stages an edit of the display layout and shows it to the user. It captures the current displays,
 * then loads a saved profile or starts from that capture, and presents the staged plan three ways:
 * a canvas of active display tiles, a shelf of inactive displays, and a settings panel for the
 * selected display. The plan's Changed event and the canvas commands both lead to RefreshFromPlan,
 * which rebuilds every derived property. The panel's property-change handlers write user choices
 * back into the plan, and they are muted while a rebuild assigns values. Applying runs the driver
 * work off the UI thread and then asks the user to keep the result. Saving writes the plan to a
 * profile file and rebaselines it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MonitorSwitcher.Core.Editing;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Profiles;
using MonitorSwitcher.Core.Services;

namespace MonitorSwitcher.App.ViewModels;

/// <summary>
/// The profile editor's state: one staged plan, the arrangement canvas, the inactive shelf, the
/// selected display's settings, and the apply / confirm traffic with the display driver.
/// </summary>
public sealed partial class ProfileEditorViewModel : ObservableObject
{
    private readonly IDisplaySnapshotService snapshots;
    private readonly IDisplayEditingService editing;
    private readonly IProfileService profiles;
    private readonly IDialogService dialogs;
    /// <summary>
    /// Called after a profile has been written successfully, so the owner can react to the new or
    /// updated profile.
    /// </summary>
    private readonly Action changesSaved;
    /// <summary>
    /// Invoked by the Cancel command; closing the window is left to the owner.
    /// </summary>
    private readonly Action requestClose;

    /// <summary>
    /// The most recent capture. It is replaced only in ReloadFromSystem, and IdentifyTargets reads
    /// it rather than the plan, so identify overlays show the live layout, not the staged one.
    /// </summary>
    private DisplaySystemSnapshot snapshot;
    /// <summary>
    /// The staged layout every command edits. Its Changed event is subscribed to OnPlanChanged, and
    /// the handler must be moved whenever this field is replaced.
    /// </summary>
    private DisplayLayoutPlan plan;
    private string? profileName;
    /// <summary>
    /// Set only for the duration of RefreshFromPlan so that the On…Changed handlers ignore values
    /// the rebuild assigns and do not feed them back into the plan.
    /// </summary>
    private bool suppressControlWrites;

    /// <summary>A presentation number per planned display, stable while a plan is being edited: the
    /// OS numbers are whatever the driver reports and can renumber between captures, so a display
    /// is numbered once — by its real OS number, or, for an active one without a number, after
    /// the highest one in use.</summary>
    private readonly Dictionary<string, int> displayNumbers = new(StringComparer.Ordinal);

    public ProfileEditorViewModel(
        IDisplaySnapshotService snapshots,
        IDisplayEditingService editing,
        IProfileService profiles,
        IDialogService dialogs,
        string? profileName,
        Action changesSaved,
        Action requestClose)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(editing);
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(changesSaved);
        ArgumentNullException.ThrowIfNull(requestClose);
        this.snapshots = snapshots;
        this.editing = editing;
        this.profiles = profiles;
        this.dialogs = dialogs;
        // A null name means an unsaved, new profile; it drives the window title and the suggested
        // name when saving.
        this.profileName = profileName;
        this.changesSaved = changesSaved;
        this.requestClose = requestClose;

        // The capture comes first because loading a profile needs the live snapshot to match the
        // saved displays against.
        snapshot = snapshots.Capture();
        DisplayLayoutPlan? loaded = null;
        if (profileName is not null)
        {
            loaded = editing.LoadProfileForEditing(profiles.GetProfilePath(profileName), snapshot);
            if (loaded is null)
            {
                // Clearing the name makes the editor behave as a new profile, so the title reads
                // "New profile" and saving suggests a fresh name instead of the unreadable one.
                this.profileName = null;
                // A constructor cannot await, so the error dialog task is discarded and
                // construction continues while it shows.
                _ = dialogs.ShowErrorAsync(
                    "Edit profile",
                    "The profile '" + profileName + "' could not be read, so the editor opened on the "
                    + "current display configuration instead.");
            }
        }

        plan = loaded ?? DisplayLayoutPlan.FromSnapshot(snapshot);
        plan.Changed += OnPlanChanged;
        // Initial selection is the first active display; if none is active, SelectedKey stays null
        // and the panel is cleared.
        SelectedKey = plan.Displays.FirstOrDefault(d => d.IsActive)?.Key;
        // The property initializers leave the derived state empty, so this first rebuild is what
        // fills the canvas, shelf and panel.
        RefreshFromPlan();
    }

    // ---- observable state ----

    [ObservableProperty] public partial ArrangementModel Arrangement { get; private set; } = ArrangementModel.Empty;
    [ObservableProperty] public partial IReadOnlyList<ShelfItem> Shelf { get; private set; } = Array.Empty<ShelfItem>();
    [ObservableProperty] public partial bool HasInactive { get; private set; }
    [ObservableProperty] public partial string? SelectedKey { get; private set; }
    [ObservableProperty] public partial bool HasSelection { get; private set; }
    [ObservableProperty] public partial string SelectedTitle { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool SelectedIsActive { get; private set; }

    [ObservableProperty] public partial IReadOnlyList<ModeChoice> ModeChoices { get; private set; } = Array.Empty<ModeChoice>();
    [ObservableProperty] public partial ModeChoice? SelectedModeChoice { get; set; }
    [ObservableProperty] public partial IReadOnlyList<ResolutionChoice> Resolutions { get; private set; } = Array.Empty<ResolutionChoice>();
    [ObservableProperty] public partial ResolutionChoice? SelectedResolution { get; set; }
    [ObservableProperty] public partial IReadOnlyList<RefreshChoice> RefreshRates { get; private set; } = Array.Empty<RefreshChoice>();
    [ObservableProperty] public partial RefreshChoice? SelectedRefreshRate { get; set; }
    [ObservableProperty] public partial IReadOnlyList<OrientationChoice> Orientations { get; private set; } = Array.Empty<OrientationChoice>();
    [ObservableProperty] public partial OrientationChoice? SelectedOrientation { get; set; }
    [ObservableProperty] public partial IReadOnlyList<ScaleChoice> Scales { get; private set; } = Array.Empty<ScaleChoice>();
    [ObservableProperty] public partial ScaleChoice? SelectedScale { get; set; }
    [ObservableProperty] public partial bool HasScale { get; private set; }
    [ObservableProperty] public partial bool CanMakePrimary { get; private set; }
    [ObservableProperty] public partial bool MakePrimary { get; set; }
    [ObservableProperty] public partial bool HdrSupported { get; private set; }
    [ObservableProperty] public partial bool HdrEnabled { get; set; }
    [ObservableProperty] public partial bool IsDirty { get; private set; }
    [ObservableProperty] public partial string WindowTitle { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool HasOffline { get; private set; }
    [ObservableProperty] public partial string OfflineNote { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool CanApply { get; private set; } = true;
    [ObservableProperty] public partial bool SelectedIsEditable { get; private set; }
    [ObservableProperty] public partial bool IsBusy { get; private set; }

    /// <summary>How long the new modes get to show up before the driver's own deadline reverts
    /// them: the driver gives the user ~15 s to confirm, and the app owes the user the mode-drop
    /// message a beat before that.</summary>
    public static readonly TimeSpan KeepCountdown = TimeSpan.FromSeconds(15);

    /// <summary>The active, numbered displays of the current capture, with their footprint on the
    /// desktop (width and height swapped for portrait orientations).</summary>
    public IReadOnlyList<IdentifyTarget> IdentifyTargets => snapshot.Displays
        .Where(d => d.IsActive && d.DisplayNumber > 0)
        .Select(d =>
        {
            // Quarter turns swap the footprint. For example, a 1920×1080 display rotated 90
            // degrees yields a target 1080 wide and 1920 high at the same X and Y.
            bool portrait = d.Rotation == CCDWrapper.DisplayConfigRotation.ROTATE90
                || d.Rotation == CCDWrapper.DisplayConfigRotation.ROTATE270;
            int width = (int)(portrait ? d.Height : d.Width);
            int height = (int)(portrait ? d.Width : d.Height);
            return new IdentifyTarget(d.DisplayNumber, d.X, d.Y, width, height);
        })
        .ToList();

    // ---- canvas input ----

    [RelayCommand]
    private void SelectMonitor(string? key)
    {
        // Re-selecting the current display skips a full rebuild.
        if (key is null || SelectedKey == key)
        {
            return;
        }
        SelectedKey = key;
        RefreshFromPlan();
    }

    [RelayCommand]
    private void MoveMonitor(MonitorMoveRequest? request)
    {
        if (request is null)
        {
            return;
        }
        // Only the plan is changed here; the canvas and panel are rebuilt through the Changed
        // handler attached to the plan, not by an explicit refresh.
        plan.Move(request.Key, request.X, request.Y);
    }

    [RelayCommand]
    private void ExtendMonitor(string? key)
    {
        if (key is null)
        {
            return;
        }
        // The display is selected before it is extended so the rebuild that follows shows its
        // panel.
        SelectedKey = key;
        plan.MakeExtend(key);
        RefreshFromPlan();
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // IsBusy is raised on the UI thread before the driver call moves to the thread pool, and
        // it is lowered on every path before any dialog appears.
        IsBusy = true;
        IDisplayApplySession session;
        try
        {
            session = await Task.Run(ApplySession);
        }
        catch (OutOfMemoryException) { throw; }
        catch (StackOverflowException) { throw; }
        catch (ThreadAbortException) { throw; }
        catch (Exception ex)
        {
            IsBusy = false;
            await dialogs.ShowErrorAsync("Applying display changes", ex.Message);
            return;
        }
        IsBusy = false;

        if (session.State == DisplayApplyState.Reverted)
        {
            // The driver refused the layout: the pre-change state was put back, and the plan is
            // still exactly what the user staged.
            await dialogs.ShowErrorAsync(
                "Display change refused",
                "Windows refused this arrangement. The display configuration was left unchanged.");
            return;
        }
        // Covers a failed apply that the session does not report as reverted; the user sees the
        // same refusal message and the plan stays staged.
        if (!session.ApplySucceeded)
        {
            await dialogs.ShowErrorAsync(
                "Display change refused",
                "Windows refused this arrangement. The display configuration was left unchanged.");
            return;
        }

        // The confirmation times out after KeepCountdown. A false result leaves the session
        // unconfirmed, so nothing is persisted below.
        bool kept = await dialogs.ConfirmAsync(
            "Keep these display settings?",
            "The new arrangement is live. If nothing more is decided within 15 seconds, Windows puts the "
            + "previous settings back on its own.",
            primaryText: "Keep display settings",
            closeText: "Revert automatically",
            timeout: KeepCountdown);

        if (kept)
        {
            // The user confirmed the layout; now persist the settings the driver could not reach,
            // HDR included, since it only takes hold on a confirmed layout.
            ProfileApplyResult result = await Task.Run(() => session.ConfirmAndPersist());
            // Each entry names a setting that did not stick. Two entries, for example "A" and "B",
            // produce "…but A, B could not be applied or saved."
            if (result.PersistenceFailures.Count > 0)
            {
                await dialogs.ShowErrorAsync(
                    "Display change partially applied",
                    "The display arrangement is active, but " + string.Join(", ", result.PersistenceFailures)
                    + " could not be applied or saved.");
            }

            // Keeping the change retires this editing session: the arrangement is live, so the
            // plan's baseline is moved to it and closing afterwards prompts nothing.
            plan.Rebaseline();
        }
        // Whether the change was kept or not, the staged plan is dropped and a new plan is built
        // from a fresh capture, so the editor then reflects what the system actually holds.
        ReloadFromSystem();
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        // An existing profile suggests its own name; a new one suggests a generic default.
        string suggested = profileName ?? "New Profile";
        string? chosenName = await dialogs.PromptForTextAsync(
            "Save profile",
            "The staged monitor arrangement will be saved under this name.",
            defaultText: suggested);
        if (chosenName is null)
        {
            return;
        }

        // The chosen name is reduced to usable characters first. A name that sanitizes to empty or
        // whitespace is rejected before any file is touched.
        string sanitized = ProfileService.SanitizeProfileName(chosenName);
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            await dialogs.ShowErrorAsync("Save profile", "That name contains no usable characters.");
            return;
        }

        var existing = profiles.GetProfileNames();
        // A replace prompt appears only when the name belongs to a different existing profile, in
        // any letter case as file names ignore it; re-saving under the profile's own name
        // overwrites without asking.
        if (existing.Contains(sanitized, StringComparer.OrdinalIgnoreCase) && !string.Equals(sanitized, profileName, StringComparison.OrdinalIgnoreCase))
        {
            bool replace = await dialogs.ConfirmAsync(
                "Save profile",
                "A profile named '" + sanitized + "' already exists. Replace it?",
                primaryText: "Replace");
            if (!replace)
            {
                return;
            }
        }

        // On a failed save the name and baseline are left unchanged, so the editor stays dirty.
        bool saved = editing.SaveProfile(plan, profiles.GetProfilePath(sanitized));
        if (!saved)
        {
            await dialogs.ShowErrorAsync("Save profile", "Failed to save the profile '" + sanitized + "'.");
            return;
        }

        // The name is updated before Rebaseline so that any refresh that follows titles the window
        // with the saved name.
        profileName = sanitized;
        plan.Rebaseline();
        changesSaved();
    }

    [RelayCommand]
    private void Cancel() => requestClose();

    /// <summary>Asks before a dirty editor is closed.</summary>
    public Task<bool> ConfirmDiscardAsync()
    {
        // A clean editor answers true at once without a dialog; true means the caller may close.
        return IsDirty
            ? dialogs.ConfirmAsync(
                "Discard changes",
                "The staged display changes have not been saved as a profile.",
                primaryText: "Discard")
            : Task.FromResult(true);
    }

    // ---- plan changes that do not come through the panel's controls ----

    private void OnPlanChanged() => RefreshFromPlan();

    private void ReloadFromSystem()
    {
        // Detaching first stops the old plan's events from refreshing this editor once it has been
        // replaced.
        plan.Changed -= OnPlanChanged;
        snapshot = snapshots.Capture();
        plan = DisplayLayoutPlan.FromSnapshot(snapshot);
        plan.Changed += OnPlanChanged;
        // Numbers are keyed by display key and belong to the old plan, so they are rebuilt from
        // scratch for the new capture.
        displayNumbers.Clear();
        string? keepKey = SelectedKey;
        // The selection survives the reload only if its key still exists in the new plan;
        // otherwise it falls back to the first active display.
        if (keepKey is not null && plan.Displays.All(d => d.Key != keepKey))
        {
            SelectedKey = plan.Displays.FirstOrDefault(d => d.IsActive)?.Key;
        }
        RefreshFromPlan();
    }

    // ---- rebuild everything derived from the plan ----

    private void RefreshFromPlan()
    {
        suppressControlWrites = true;
        try
        {
            // Numbers are assigned first because the arrangement labels, the shelf and the panel
            // title all read them.
            AssignDisplayNumbers();
            RebuildArrangement();
            RebuildShelf();
            RebuildSelectionPanel();
            IsDirty = plan.IsDirty;
            // Example: a dirty edit of profile "Desk" is titled "Edit 'Desk' •", and a clean new
            // one is titled "New profile".
            WindowTitle = (profileName is null ? "New profile" : "Edit '" + profileName + "'") + (IsDirty ? " •" : string.Empty);
            HasOffline = plan.HasOfflineActive;
            OfflineNote = HasOffline ? BuildOfflineNote() : string.Empty;
            // Applying a staged arrangement is the one action with hardware consequences; with
            // nothing staged, or with a remembered monitor impossible to create, there is nothing
            // safe to apply — saving the profile is still allowed then.
            CanApply = IsDirty && !HasOffline;
        }
        finally
        {
            // Resetting in finally keeps the panel handlers live even if a rebuild throws.
            suppressControlWrites = false;
        }
    }

    /// <summary>Numbers each planned display: its OS number when it has one, otherwise, for an
    /// active one, the next free one. Remembered per display, so what the canvas calls display 2
    /// does not become display 1 after a capture renumbering.</summary>
    private void AssignDisplayNumbers()
    {
        // First pass: any display the OS numbered takes that number, replacing whatever was
        // recorded for it before.
        foreach (PlannedDisplay display in plan.Displays)
        {
            if (display.Source.DisplayNumber > 0)
            {
                displayNumbers[display.Key] = display.Source.DisplayNumber;
            }
        }

        // Unnumbered active displays count up from the highest number recorded. With 1 and 2
        // taken, the next one gets 3; with none recorded, numbering starts at 1.
        int nextFree = displayNumbers.Count == 0 ? 0 : displayNumbers.Values.Max();
        foreach (PlannedDisplay display in plan.Displays)
        {
            // Inactive displays without an OS number receive no entry, so NumberFor gives them 0.
            if (display.IsActive && !displayNumbers.ContainsKey(display.Key))
            {
                displayNumbers[display.Key] = ++nextFree;
            }
        }
    }

    /// <summary>
    /// Zero means "no number"; callers check for n &gt; 0 before showing one.
    /// </summary>
    private int NumberFor(string key) => displayNumbers.TryGetValue(key, out int number) ? number : 0;

    private void RebuildArrangement()
    {
        var items = new List<ArrangementItem>();
        // Displays sharing a CloneGroupKey collapse into one canvas tile; a display without one
        // forms a group keyed by its own key.
        foreach (var group in plan.Displays.Where(d => d.IsActive)
            .GroupBy(d => d.CloneGroupKey ?? d.Key))
        {
            var members = group.ToList();
            // The group's anchor is the member whose key names the group, or else the first one.
            PlannedDisplay anchor = members.FirstOrDefault(m => m.Key == group.Key) ?? members[0];
            // The label lists the members' numbers in ascending order, for example "1|3" for
            // members numbered 3 and 1, and falls back to "•" when none has a number.
            var numbers = members.Select(m => NumberFor(m.Key)).Where(n => n > 0).OrderBy(n => n).ToList();
            string numberLabel = numbers.Count > 0 ? string.Join("|", numbers) : "•";
            items.Add(new ArrangementItem(
                Key: group.Key,
                X: anchor.X,
                Y: anchor.Y,
                Width: members.Max(m => m.Footprint.Width),
                Height: members.Max(m => m.Footprint.Height),
                Label: numberLabel,
                IsPrimary: members.Any(m => m.IsPrimary),
                IsSelected: members.Any(m => m.Key == SelectedKey),
                IsOffline: members.Any(m => m.IsOfflineHardware),
                Tooltip: string.Join(", ", members.Select(m => m.Source.FriendlyName).Where(n => !string.IsNullOrWhiteSpace(n)))));
        }
        Arrangement = new ArrangementModel(items);
    }

    private void RebuildShelf()
    {
        // The shelf lists inactive displays only, and unnamed ones are shown as "Display".
        Shelf = plan.Displays
            .Where(d => !d.IsActive)
            .Select(d => new ShelfItem(
                d.Key,
                string.IsNullOrWhiteSpace(d.Source.FriendlyName) ? "Display" : d.Source.FriendlyName,
                d.Key == SelectedKey))
            .ToList();
        HasInactive = Shelf.Count > 0;
    }

    private void RebuildSelectionPanel()
    {
        // No match is found when SelectedKey is null or names a display absent from the plan.
        PlannedDisplay? selected = plan.Displays.FirstOrDefault(d => d.Key == SelectedKey);
        HasSelection = selected is not null;
        if (selected is null)
        {
            SelectedTitle = string.Empty;
            SelectedIsActive = false;
            SelectedIsEditable = false;
            ModeChoices = Array.Empty<ModeChoice>();
            // Nulling the selected choices here does not reach the plan, because writes are
            // suppressed during the rebuild and the handlers ignore null anyway.
            SelectedModeChoice = null;
            Resolutions = Array.Empty<ResolutionChoice>();
            SelectedResolution = null;
            RefreshRates = Array.Empty<RefreshChoice>();
            SelectedRefreshRate = null;
            Orientations = Array.Empty<OrientationChoice>();
            SelectedOrientation = null;
            Scales = Array.Empty<ScaleChoice>();
            SelectedScale = null;
            HasScale = false;
            CanMakePrimary = false;
            MakePrimary = false;
            HdrSupported = false;
            HdrEnabled = false;
            return;
        }

        string name = string.IsNullOrWhiteSpace(selected.Source.FriendlyName) ? "Display" : selected.Source.FriendlyName;
        int number = NumberFor(selected.Key);
        SelectedTitle = number > 0 ? $"{number} — {name}" : name;
        SelectedIsActive = selected.IsActive;
        SelectedIsEditable = selected.IsActive && !selected.IsOfflineHardware;
        ModeChoices = plan.ModeChoicesFor(selected.Key);
        // The selected mode is the choice flagged as current, or null if none is flagged.
        SelectedModeChoice = ModeChoices.FirstOrDefault(c => c.IsCurrent);

        Resolutions = BuildResolutions(selected);
        // Matched on exact width and height; if the current size is not in the list, nothing is
        // selected.
        SelectedResolution = Resolutions.FirstOrDefault(r => r.Width == selected.Width && r.Height == selected.Height);

        RefreshRates = BuildRefreshRates(selected);
        SelectedRefreshRate = RefreshRates.FirstOrDefault(r => r.Hz == selected.RefreshHz);

        // All four orientations are offered for every display, whatever it reports.
        Orientations = new[]
        {
            new OrientationChoice(CCDWrapper.DisplayConfigRotation.IDENTITY, "Landscape"),
            new OrientationChoice(CCDWrapper.DisplayConfigRotation.ROTATE90, "Portrait"),
            new OrientationChoice(CCDWrapper.DisplayConfigRotation.ROTATE180, "Landscape (flipped)"),
            new OrientationChoice(CCDWrapper.DisplayConfigRotation.ROTATE270, "Portrait (flipped)"),
        };
        SelectedOrientation = Orientations.FirstOrDefault(o => o.Rotation == selected.Rotation);

        Scales = BuildScales(selected);
        SelectedScale = Scales.FirstOrDefault(s => s.Percent == selected.ScalePercent);
        // The scale picker is hidden when the display is not editable or reports no scale options.
        HasScale = SelectedIsEditable && Scales.Count > 0;

        CanMakePrimary = selected.IsActive && !selected.IsPrimary;
        // The checkbox mirrors the current primary flag. Its handler acts only on true, so
        // unchecking it does not change the plan.
        MakePrimary = selected.IsPrimary;
        // HDR is offered only for an editable display whose source reports HDR support.
        HdrSupported = SelectedIsEditable && selected.Source.HdrSupported;
        HdrEnabled = selected.HdrEnabled;
    }

    private string BuildOfflineNote()
    {
        var offline = plan.Displays
            .Where(d => d.IsActive && d.IsOfflineHardware)
            .Select(d => string.IsNullOrWhiteSpace(d.Source.FriendlyName) ? "A display" : d.Source.FriendlyName)
            .ToList();
        // One offline display yields "X is not connected."; two yield "X, Y are not connected.";
        // either is followed by the saving and applying hint.
        return (offline.Count == 1
            ? offline[0] + " is not connected."
            : string.Join(", ", offline) + " are not connected.")
            + " The arrangement can be saved, and applied once everything is attached.";
    }

    private static IReadOnlyList<ResolutionChoice> BuildResolutions(PlannedDisplay display)
    {
        (uint Width, uint Height)? preferred = display.Source.PreferredResolution;
        // Distinct sizes are ordered by pixel count and then by width, both descending. For
        // example, 2560×1080 and 1920×1440 both have 2,764,800 pixels, so 2560×1080 is listed
        // first; the preferred size, when known, is tagged as recommended.
        var items = display.Source.Modes
            .Select(m => (m.Width, m.Height))
            .Distinct()
            .OrderByDescending(r => (long)r.Width * r.Height)
            .ThenByDescending(r => r.Width)
            .Select(r => new ResolutionChoice(
                r.Width,
                r.Height,
                $"{r.Width} × {r.Height}" + (preferred == (r.Width, r.Height) ? "   (Recommended)" : string.Empty)))
            .ToList();
        // With no modes listed, the current size is offered alone, but only when a width is known.
        if (items.Count == 0 && display.Width > 0)
        {
            items.Add(new ResolutionChoice(display.Width, display.Height, $"{display.Width} × {display.Height}"));
        }
        return items;
    }

    private static IReadOnlyList<RefreshChoice> BuildRefreshRates(PlannedDisplay display)
    {
        // Only rates available at the display's current resolution are listed, highest first (for
        // example 144, 120, 60 Hz), so the list is rebuilt after a resolution change.
        var items = display.Source.Modes
            .Where(m => m.Width == display.Width && m.Height == display.Height)
            .Select(m => m.RefreshHz)
            .Distinct()
            .OrderByDescending(hz => hz)
            .Select(hz => new RefreshChoice(hz, $"{hz} Hz"))
            .ToList();
        // With no matching mode, the current rate is offered alone, provided it is non-zero.
        if (items.Count == 0 && display.RefreshHz > 0)
        {
            items.Add(new RefreshChoice(display.RefreshHz, $"{display.RefreshHz} Hz"));
        }
        return items;
    }

    private static IReadOnlyList<ScaleChoice> BuildScales(PlannedDisplay display)
    {
        // A display without scale information gets an empty list, which in turn hides the scale
        // picker.
        if (display.Source.Scale is not { } scale)
        {
            return Array.Empty<ScaleChoice>();
        }
        return scale.AvailablePercents
            .Select(p => new ScaleChoice(p, $"{p}%" + (p == scale.RecommendedPercent ? "   (Recommended)" : string.Empty)))
            .ToList();
    }

    // ---- panel controls write through to the plan ----

    partial void OnSelectedModeChoiceChanged(ModeChoice? value)
    {
        // All panel handlers skip writes during a rebuild, for a null choice, or when nothing is
        // selected.
        if (suppressControlWrites || value is null || SelectedKey is not string key)
        {
            return;
        }
        switch (value.Kind)
        {
            case ModeChoiceKind.Standalone:
                plan.MakeExtend(key);
                break;
            // A clone choice is acted on only when it names the display to duplicate with; other
            // combinations fall through without changing the plan.
            case ModeChoiceKind.Clone when value.OtherDisplayKey is { } other:
                plan.DuplicateWith(key, other);
                break;
            case ModeChoiceKind.Disconnected:
                plan.Disconnect(key);
                break;
        }
    }

    partial void OnSelectedResolutionChanged(ResolutionChoice? value)
    {
        if (!suppressControlWrites && value is not null && SelectedKey is { } key)
        {
            plan.SetResolution(key, value.Width, value.Height);
        }
    }

    partial void OnSelectedRefreshRateChanged(RefreshChoice? value)
    {
        if (!suppressControlWrites && value is not null && SelectedKey is { } key)
        {
            plan.SetRefresh(key, value.Hz);
        }
    }

    partial void OnSelectedOrientationChanged(OrientationChoice? value)
    {
        if (!suppressControlWrites && value is not null && SelectedKey is { } key)
        {
            plan.SetOrientation(key, value.Rotation);
        }
    }

    partial void OnSelectedScaleChanged(ScaleChoice? value)
    {
        if (!suppressControlWrites && value is not null && SelectedKey is { } key)
        {
            plan.SetScale(key, value.Percent);
        }
    }

    partial void OnMakePrimaryChanged(bool value)
    {
        // Only becoming primary is written; a false value is ignored, since primacy moves by
        // choosing another display.
        if (!suppressControlWrites && value && SelectedKey is { } key)
        {
            plan.SetPrimary(key);
        }
    }

    partial void OnHdrEnabledChanged(bool value)
    {
        // Unlike MakePrimary, HDR writes both on and off to the plan.
        if (!suppressControlWrites && SelectedKey is { } key)
        {
            plan.SetHdr(key, value);
        }
    }

    /// <summary>
    /// Runs on the thread pool through Task.Run in ApplyAsync, so the plan is read from that thread
    /// while the UI awaits.
    /// </summary>
    private IDisplayApplySession ApplySession() => editing.Apply(plan);
}
