using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MonitorSwitcher.Core.Ddc;
using MonitorSwitcher.Core.Models;
using MonitorSwitcher.Core.Scenes;

namespace MonitorSwitcher.App.ViewModels;

/// <summary>
/// One monitor's settings in the scene editor. Every setting control previews on
/// change, so the display always reflects what the editor shows.
/// </summary>
public sealed partial class SceneMonitorViewModel : ObservableObject
{
    private readonly IDdcSession? session;
    private readonly DdcMonitor? monitor;
    private readonly Action? changed;

    /// <summary>Monitor VCP codes, values at entry — to restore when the scene is cancelled.</summary>
    private readonly Dictionary<byte, uint> originals = new();

    /// <summary>
    /// VCP writes happen off the UI thread (moving a slider must never stutter on an
    /// I2C transaction) but strictly in order, and only the newest value of each code:
    /// dragging through 40→80 issues a write of 80 rather than replaying all forty.
    /// </summary>
    private readonly object writeLock = new();
    private readonly Dictionary<byte, uint> pendingWrites = new();
    private Task writePump = Task.CompletedTask;

    /// <summary>A monitor stored in a scene but not connected now: shown only, never editable.</summary>
    private readonly SceneMonitorSettings? offlineSettings;

    /// <summary>True while the constructor fills the controls and while restoring originals on cancel: keeps
    /// those changes from writing to the monitor or marking the editor dirty.</summary>
    private bool suppressWrites;

    /// <summary>What the scene stored, described for the user when the monitor isn't connected.</summary>
    public string StoredSummary { get; } = string.Empty;

    /// <summary>A connected monitor, read live over DDC/CI at `session`.</summary>
    public SceneMonitorViewModel(
        DdcMonitor monitor,
        IDdcSession session,
        IReadOnlyDictionary<byte, DdcVcpReadResult> current,
        SceneMonitorSettings? stored,
        Action changed,
        IReadOnlyList<string> installedIccProfiles)
    {
        this.session = session;
        this.monitor = monitor;
        this.changed = changed;
        // Filling the controls below shows the stored values; it neither writes nor marks dirty.
        suppressWrites = true;
        Name = monitor.DisplayName;
        IsConnected = true;

        // A null capabilities result means the monitor did not answer DDC/CI. All setting controls
        // then stay at defaults and the no-DDC note shows instead.
        var caps = session.GetCapabilities(monitor);
        RespondsToDdc = caps != null;
        if (caps == null)
            return;

        SupportsBrightness = caps.SupportedVcps.Contains(VcpCodes.Brightness);
        SupportsContrast = caps.SupportedVcps.Contains(VcpCodes.Contrast);
        SupportsColorPreset = caps.SupportedVcps.Contains(VcpCodes.ColorPreset);
        SupportsPictureMode = caps.SupportedVcps.Contains(VcpCodes.DisplayMode);

        ColorPresetChoices = BuildChoices(caps, VcpCodes.ColorPreset);
        PictureModeChoices = BuildChoices(caps, VcpCodes.DisplayMode);
        IccProfileChoices = installedIccProfiles;

        // Seed each control from what the monitor reports now.
        InitializeControl(VcpCodes.Brightness, current, stored?.brightness,
            (value, max) => { BrightnessMaximum = max; Brightness = value; },
            include => IncludeBrightness = include);
        InitializeControl(VcpCodes.Contrast, current, stored?.contrast,
            (value, max) => { ContrastMaximum = max; Contrast = value; },
            include => IncludeContrast = include);

        InitializeControl(VcpCodes.ColorPreset, current, stored?.colorPreset,
            (value, _) => SelectedColorPreset = FindChoice(ColorPresetChoices, (uint)value), _ => { });
        IncludeColorPreset = stored?.colorPreset != null;

        InitializeControl(VcpCodes.DisplayMode, current, stored?.pictureMode,
            (value, _) => SelectedPictureMode = FindChoice(PictureModeChoices, (uint)value), _ => { });
        IncludePictureMode = stored?.pictureMode != null;

        if (IccProfileChoices.Count > 0)
        {
            // A stored profile that is no longer installed for this device falls back to the first
            // available one.
            SelectedIccProfile = stored?.iccProfile is { Length: > 0 } profile && IccProfileChoices.Contains(profile)
                ? profile
                : IccProfileChoices[0];
            // Include follows whether the scene stored a profile, even when the selection fell
            // back.
            IncludeIccProfile = stored?.iccProfile != null;
        }
        suppressWrites = false;
    }

    /// <summary>A monitor the scene stored settings for but that's not connected: listed, not editable.</summary>
    public SceneMonitorViewModel(SceneMonitorSettings stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        offlineSettings = stored;
        // Falls back from the friendly name to the device path, then to fixed text, so the card
        // always has a title.
        Name = string.IsNullOrEmpty(stored.monitorFriendlyDevice)
            ? stored.monitorDevicePath ?? "An unidentified monitor"
            : stored.monitorFriendlyDevice;
        IsConnected = false;
        RespondsToDdc = false;
        ColorPresetChoices = Array.Empty<VcpChoice>();
        PictureModeChoices = Array.Empty<VcpChoice>();
        IccProfileChoices = Array.Empty<string>();
        BrightnessMaximum = ContrastMaximum = 100;
        StoredSummary = DescribeStored(stored);
    }

    public string Name { get; }
    public bool IsConnected { get; }
    public bool RespondsToDdc { get; }
    public bool ShowControls => IsConnected && RespondsToDdc;
    public bool ShowNoDdcNote => IsConnected && !RespondsToDdc;

    public bool SupportsBrightness { get; }
    public bool SupportsContrast { get; }
    public bool SupportsColorPreset { get; }
    public bool SupportsPictureMode { get; }

    public IReadOnlyList<VcpChoice> ColorPresetChoices { get; } = Array.Empty<VcpChoice>();
    public IReadOnlyList<VcpChoice> PictureModeChoices { get; } = Array.Empty<VcpChoice>();

    public bool HasColorPresetChoices => SupportsColorPreset && ColorPresetChoices.Count > 0;
    public bool HasPictureModeChoices => SupportsPictureMode && PictureModeChoices.Count > 0;

    public IReadOnlyList<string> IccProfileChoices { get; } = Array.Empty<string>();
    public bool HasIccProfileChoices => IccProfileChoices.Count > 0;

    /// <summary>Whether the scene applies this profile to the monitor.</summary>
    [ObservableProperty]
    private bool includeIccProfile;

    /// <summary>Profile to apply, when included.</summary>
    [ObservableProperty]
    private string? selectedIccProfile;

    /// <summary>Monitors that aren't connected are drawn dimmed.</summary>
    public double CardOpacity => IsConnected ? 1.0 : 0.55;

    /// <summary>Whether the scene applies brightness to this monitor.</summary>
    [ObservableProperty]
    private bool includeBrightness;

    /// <summary>Brightness the scene applies, when included.</summary>
    [ObservableProperty]
    private double brightness;

    /// <summary>Monitor's own maximum brightness; sliders only.</summary>
    [ObservableProperty]
    private double brightnessMaximum;

    /// <summary>Whether the scene applies contrast to this monitor.</summary>
    [ObservableProperty]
    private bool includeContrast;

    /// <summary>Contrast the scene applies, when included.</summary>
    [ObservableProperty]
    private double contrast;

    /// <summary>Monitor's own maximum contrast; sliders only.</summary>
    [ObservableProperty]
    private double contrastMaximum;

    /// <summary>Whether the scene applies the colour preset.</summary>
    [ObservableProperty]
    private bool includeColorPreset;

    /// <summary>Colour preset the scene applies, when included.</summary>
    [ObservableProperty]
    private VcpChoice? selectedColorPreset;

    /// <summary>Whether the scene applies the picture mode.</summary>
    [ObservableProperty]
    private bool includePictureMode;

    /// <summary>Picture mode the scene applies, when included.</summary>
    [ObservableProperty]
    private VcpChoice? selectedPictureMode;

    /// <summary>
    /// The cast truncates, so a slider value of 55.7 shows as 55 and is written as 55.
    /// </summary>
    public string BrightnessLabel => ((uint)Brightness).ToString(CultureInfo.InvariantCulture);
    public string ContrastLabel => ((uint)Contrast).ToString(CultureInfo.InvariantCulture);

    partial void OnIncludeIccProfileChanged(bool value) => MarkDirty();
    partial void OnSelectedIccProfileChanged(string? value) => MarkDirty();
    partial void OnIncludeBrightnessChanged(bool value) => MarkDirty();
    partial void OnIncludeContrastChanged(bool value) => MarkDirty();
    partial void OnIncludeColorPresetChanged(bool value) => MarkDirty();
    partial void OnIncludePictureModeChanged(bool value) => MarkDirty();

    partial void OnBrightnessChanged(double value)
    {
        OnPropertyChanged(nameof(BrightnessLabel));
        // The same truncated value is what reaches the monitor, so the label and the hardware
        // agree.
        OnControlValueChanged(VcpCodes.Brightness, (uint)value);
    }

    partial void OnContrastChanged(double value)
    {
        OnPropertyChanged(nameof(ContrastLabel));
        OnControlValueChanged(VcpCodes.Contrast, (uint)value);
    }

    partial void OnSelectedColorPresetChanged(VcpChoice? value)
    {
        // A cleared selection sends nothing. There is no value to write for it.
        if (value != null)
            OnControlValueChanged(VcpCodes.ColorPreset, value.Value);
    }

    partial void OnSelectedPictureModeChanged(VcpChoice? value)
    {
        if (value != null)
            OnControlValueChanged(VcpCodes.DisplayMode, value.Value);
    }

    /// <summary>The scene entry to persist, from whatever each control holds now.</summary>
    public SceneMonitorSettings ToSettings()
    {
        // A disconnected monitor is saved back exactly as stored, so editing a scene never drops
        // its settings.
        if (offlineSettings != null)
            return offlineSettings;

        return new SceneMonitorSettings
        {
            monitorDevicePath = monitor!.DevicePath,
            monitorFriendlyDevice = monitor.FriendlyName,
            brightness = IncludeBrightness && SupportsBrightness ? (uint)Brightness : null,
            contrast = IncludeContrast && SupportsContrast ? (uint)Contrast : null,
            colorPreset = IncludeColorPreset ? SelectedColorPreset?.Value : null,
            pictureMode = IncludePictureMode ? SelectedPictureMode?.Value : null,
            iccProfile = IncludeIccProfile && !string.IsNullOrEmpty(SelectedIccProfile) ? SelectedIccProfile : null,
        };
    }

    /// <summary>Sends the included values to the monitor so the user can preview the scene's look.</summary>
    public bool PreviewStoredValues()
    {
        // Offline entries cannot preview. False tells the caller nothing was sent.
        if (session == null || monitor == null)
            return false;

        var any = false;
        if (IncludeBrightness && SupportsBrightness)
        {
            EnqueueWrite(VcpCodes.Brightness, (uint)Brightness);
            any = true;
        }
        if (IncludeContrast && SupportsContrast)
        {
            EnqueueWrite(VcpCodes.Contrast, (uint)Contrast);
            any = true;
        }
        if (IncludePictureMode && SelectedPictureMode != null)
        {
            EnqueueWrite(VcpCodes.DisplayMode, SelectedPictureMode.Value);
            any = true;
        }
        if (IncludeColorPreset && SelectedColorPreset != null)
        {
            EnqueueWrite(VcpCodes.ColorPreset, SelectedColorPreset.Value);
            any = true;
        }
        // True when at least one included value was queued, not when it reached the monitor. Await
        // FlushWritesAsync for that.
        return any;
    }

    /// <summary>Puts the monitor back the way it was when the editor opened.</summary>
    public void RestoreOriginals()
    {
        // Setting the properties below would normally enqueue a write and mark the editor dirty.
        // The flag silences both, and the write is enqueued explicitly instead.
        suppressWrites = true;
        try
        {
            // Holds only codes that were read successfully at entry. A code that failed to read is
            // not touched on cancel.
            foreach (var (code, original) in originals)
            {
                EnqueueWrite(code, original);
                switch (code)
                {
                    case VcpCodes.Brightness:
                        Brightness = original;
                        break;
                    case VcpCodes.Contrast:
                        Contrast = original;
                        break;
                    case VcpCodes.ColorPreset:
                        SelectedColorPreset = FindChoice(ColorPresetChoices, original);
                        break;
                    case VcpCodes.DisplayMode:
                        SelectedPictureMode = FindChoice(PictureModeChoices, original);
                        break;
                }

            }
        }
        finally
        {
            // Cleared in finally so one failed restore cannot leave later user edits unsaved and
            // unpreviewed.
            suppressWrites = false;
        }
    }

    /// <summary>Completes once every queued VCP write has been sent to the hardware.</summary>
    public Task FlushWritesAsync()
    {
        // Returns the tail as it stands now. Writes enqueued after this call are not covered by
        // the returned task.
        lock (writeLock)
            return writePump;
    }

    private void OnControlValueChanged(byte code, uint value)
    {
        // Offline entries have no session, so their property changes neither mark dirty nor write.
        if (suppressWrites || session == null)
            return;
        MarkDirty();
        EnqueueWrite(code, value);
    }

    private void EnqueueWrite(byte code, uint value)
    {
        if (session == null || monitor == null)
            return;
        lock (writeLock)
        {
            // Overwriting by code is what merges a slider drag: if 40, 60 and 80 arrive before the
            // drain runs, only 80 is written.
            pendingWrites[code] = value;
            // Each call chains one more drain after the current tail, so writes never overlap and
            // run on the thread pool rather than the UI thread. A drain that finds the map already
            // emptied by an earlier one exits at once.
            writePump = writePump.ContinueWith(
                _ => DrainPendingWrites(),
                TaskScheduler.Default);
        }
    }

    private void DrainPendingWrites()
    {
        while (true)
        {
            byte code;
            uint value;
            lock (writeLock)
            {
                if (pendingWrites.Count == 0)
                    break;
                // Takes whichever entry the enumerator yields first and removes it inside the
                // lock, so a value enqueued meanwhile for the same code is kept for the next pass.
                var next = pendingWrites.GetEnumerator();
                next.MoveNext();
                (code, value) = (next.Current.Key, next.Current.Value);
                pendingWrites.Remove(code);
            }
            // The hardware call runs outside the lock so the UI thread never waits on an I2C
            // transaction when it enqueues.
            var result = session!.TrySet(monitor!, code, value);
            // A failed write is only logged and the loop carries on. The preview is best effort
            // and a failure does not stop later codes.
            if (result != DdcSetResult.Success)
            {
                Console.WriteLine($"Preview write of VCP 0x{code:X2} failed on '{Name}', ERROR: {result}");
            }
        }
    }

    private void MarkDirty()
    {
        if (!suppressWrites)
            changed?.Invoke();
    }

    private void InitializeControl(
        byte code,
        IReadOnlyDictionary<byte, DdcVcpReadResult> currentValues,
        uint? stored,
        Action<double, double> setValueAndMax,
        Action<bool> setInclude)
    {
        uint? current = null;
        // Falls back to 100 when the read fails or reports a maximum of 0, so the slider always
        // has a positive range.
        double max = 100;
        if (currentValues.TryGetValue(code, out var read) && read.Success)
        {
            current = read.Current;
            originals[code] = read.Current;
            if (read.Maximum > 0)
                max = read.Maximum;
        }

        // A stored value wins over the live one, and 0 is used when neither exists. With stored 70
        // and current 40, the slider shows 70 while the original kept for cancel is 40.
        setValueAndMax(stored ?? current ?? 0, max);
        // Include starts ticked only when the scene already stored this code. A live reading alone
        // never includes it.
        setInclude(stored != null);
    }

    private static IReadOnlyList<VcpChoice> BuildChoices(MccsCapabilities caps, byte code)
    {
        var values = caps.AllowedValues(code);
        // A code with no listed values yields an empty list, which hides its picker through the
        // Has…Choices properties.
        if (values == null || values.Count == 0)
            return Array.Empty<VcpChoice>();
        return values
            .Select(v => new VcpChoice(v, VcpValueNames.For(code, v)))
            .ToList();
    }

    private static VcpChoice? FindChoice(IReadOnlyList<VcpChoice> choices, uint? value)
    {
        // A null value maps to no selection. So does a value absent from the list.
        if (value is not { } v)
            return null;
        foreach (var choice in choices)
        {
            if (choice.Value == v)
                return choice;
        }
        return null;
    }

    private static string DescribeStored(SceneMonitorSettings stored)
    {
        var parts = new List<string>();
        if (stored.brightness is { } b) parts.Add($"Brightness {b}");
        if (stored.contrast is { } c) parts.Add($"Contrast {c}");
        if (stored.colorPreset is { } p) parts.Add("Preset " + VcpValueNames.For(VcpCodes.ColorPreset, p));
        if (stored.pictureMode is { } m) parts.Add("Mode " + VcpValueNames.For(VcpCodes.DisplayMode, m));
        if (stored.iccProfile is { } icc) parts.Add("Profile " + icc);
        // An entry with nothing stored still gets a sentence instead of an empty line.
        return parts.Count == 0
            ? "No picture settings stored."
            : "Stored settings kept: " + string.Join(" · ", parts);
    }
}
