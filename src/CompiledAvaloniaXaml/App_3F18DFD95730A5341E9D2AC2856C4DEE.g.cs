using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public partial class AvaloniaResources
    {
        public static void PopulateTokens(IServiceProvider serviceProvider, ResourceDictionary rootInstance)
        {
            rootInstance.EnsureCapacity(rootInstance.Count + 9);

            var defaultTheme = new ResourceDictionary();
            defaultTheme.EnsureCapacity(defaultTheme.Count + 7);
            ((IThemeVariantProvider)defaultTheme).Key = ThemeVariant.Default;
            defaultTheme.AddDeferred("App.PopupSurfaceBrush", sp => XamlClosure_2.Build_1(sp));
            defaultTheme.AddDeferred("App.PopupBorderBrush", sp => XamlClosure_2.Build_2(sp));
            defaultTheme.AddDeferred("App.RowHoverBrush", sp => XamlClosure_2.Build_3(sp));
            defaultTheme.AddDeferred("App.RowSelectedBrush", sp => XamlClosure_2.Build_4(sp));
            defaultTheme.AddDeferred("App.SeparatorBrush", sp => XamlClosure_2.Build_5(sp));
            defaultTheme.AddDeferred("App.MutedTextBrush", sp => XamlClosure_2.Build_6(sp));
            defaultTheme.AddDeferred("App.DangerBrush", sp => XamlClosure_2.Build_7(sp));
            rootInstance.ThemeDictionaries.Add(ThemeVariant.Default, defaultTheme);

            var lightTheme = new ResourceDictionary();
            lightTheme.EnsureCapacity(lightTheme.Count + 7);
            ((IThemeVariantProvider)lightTheme).Key = ThemeVariant.Light;
            lightTheme.AddDeferred("App.PopupSurfaceBrush", sp => XamlClosure_2.Build_8(sp));
            lightTheme.AddDeferred("App.PopupBorderBrush", sp => XamlClosure_2.Build_9(sp));
            lightTheme.AddDeferred("App.RowHoverBrush", sp => XamlClosure_2.Build_10(sp));
            lightTheme.AddDeferred("App.RowSelectedBrush", sp => XamlClosure_2.Build_11(sp));
            lightTheme.AddDeferred("App.SeparatorBrush", sp => XamlClosure_2.Build_12(sp));
            lightTheme.AddDeferred("App.MutedTextBrush", sp => XamlClosure_2.Build_13(sp));
            lightTheme.AddDeferred("App.DangerBrush", sp => XamlClosure_2.Build_14(sp));
            rootInstance.ThemeDictionaries.Add(ThemeVariant.Light, lightTheme);

            var darkTheme = new ResourceDictionary();
            darkTheme.EnsureCapacity(darkTheme.Count + 7);
            ((IThemeVariantProvider)darkTheme).Key = ThemeVariant.Dark;
            darkTheme.AddDeferred("App.PopupSurfaceBrush", sp => XamlClosure_2.Build_15(sp));
            darkTheme.AddDeferred("App.PopupBorderBrush", sp => XamlClosure_2.Build_16(sp));
            darkTheme.AddDeferred("App.RowHoverBrush", sp => XamlClosure_2.Build_17(sp));
            darkTheme.AddDeferred("App.RowSelectedBrush", sp => XamlClosure_2.Build_18(sp));
            darkTheme.AddDeferred("App.SeparatorBrush", sp => XamlClosure_2.Build_19(sp));
            darkTheme.AddDeferred("App.MutedTextBrush", sp => XamlClosure_2.Build_20(sp));
            darkTheme.AddDeferred("App.DangerBrush", sp => XamlClosure_2.Build_21(sp));
            rootInstance.ThemeDictionaries.Add(ThemeVariant.Dark, darkTheme);

            rootInstance.Add("App.PopupCornerRadius", new CornerRadius(8d, 8d, 8d, 8d));
            rootInstance.Add("App.RowCornerRadius", new CornerRadius(4d, 4d, 4d, 4d));
            rootInstance.Add("App.CardCornerRadius", new CornerRadius(6d, 6d, 6d, 6d));
            rootInstance.Add("App.PopupPadding", new Thickness(5d, 5d, 5d, 5d));
            rootInstance.Add("App.RowPadding", new Thickness(10d, 8d, 10d, 8d));
            rootInstance.Add("App.RowHeight", 36d);
            rootInstance.Add("App.CaptionFontSize", 11d);
            rootInstance.Add("App.BodyFontSize", 14d);
            rootInstance.Add("App.TitleFontSize", 21d);
        }

        public static ResourceDictionary BuildTokens(IServiceProvider serviceProvider)
        {
            var rootInstance = new ResourceDictionary();
            PopulateTokens(serviceProvider, rootInstance);
            return rootInstance;
        }
    }
}
