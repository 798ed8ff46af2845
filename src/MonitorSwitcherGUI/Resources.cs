/*
 * Switches the app's display language at runtime. Each SetCultureForApp overload sets the calling
 * thread's culture and UI culture, clears the string resource cache, then raises PropertyChanged
 * on one shared instance so bound strings re-read. The enum overload first maps to a culture name,
 * then uses the string overload.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace MonitorSwitcherGUI;

public enum SupportedCultures
{
    De,
}

internal class Resources : INotifyPropertyChanged
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    private static readonly Resources s_resourceProvider = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    [EditorBrowsable(EditorBrowsableState.Never)]
    [DebuggerNonUserCode]
    internal ResourcesMonitorSwitcherGUIStrings MonitorSwitcherGUIStrings { get; } = new();

    [Localizable(false)]
    [DebuggerNonUserCode]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal CultureInfo Culture => CultureInfo.CurrentUICulture;

    [DataObjectMethod(DataObjectMethodType.Update)]
    public static void RefreshStrings()
    {
        // A null property name tells listeners that every property changed, so all localized
        // string bindings refresh at once.
        s_resourceProvider.PropertyChanged?.Invoke(s_resourceProvider, new PropertyChangedEventArgs(null));
    }

    [DataObjectMethod(DataObjectMethodType.Update)]
    public static void ReloadResourceCache()
    {
        ResourcesMonitorSwitcherGUIStrings.ResourceManager.ReleaseAllResources();
    }

    [DataObjectMethod(DataObjectMethodType.Update)]
    public static void SetCultureForApp(string cultureName)
    {
        // GetCultureInfo throws for an unknown name before either culture is set, and only the
        // calling thread's cultures change.
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(cultureName);
        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(cultureName);
        // The cache is cleared before listeners are notified, so strings re-read afterwards come
        // from the new culture rather than the old cached set.
        ReloadResourceCache();
        RefreshStrings();
    }

    [DataObjectMethod(DataObjectMethodType.Update)]
    public static void SetCultureForApp(CultureInfo cultureInfo)
    {
        Thread.CurrentThread.CurrentCulture = cultureInfo;
        Thread.CurrentThread.CurrentUICulture = cultureInfo;
        ReloadResourceCache();
        RefreshStrings();
    }

    [DataObjectMethod(DataObjectMethodType.Update)]
    public static void SetCultureForApp(SupportedCultures selectedCulture)
    {
        string cultureToLoad = GetLanguageAsCultureName(selectedCulture);
        SetCultureForApp(cultureToLoad);
    }

    /// <summary>
    /// Only De maps, to "de-DE"; any other value, such as a cast integer, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string GetLanguageAsCultureName(SupportedCultures selectedLanguage) =>
        selectedLanguage switch
        {
            SupportedCultures.De => "de-DE",
            _ => throw new ArgumentOutOfRangeException(nameof(selectedLanguage))
        };
}
