using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using MonitorSwitcher.App.ViewModels;
using MonitorSwitcher.Core.Profiles;
using System;
using System.IO;
using System.Text.Json;

namespace MonitorSwitcher.App.Views;

public sealed partial class SceneManagerWindow : Window
{
    public SceneManagerWindow()
    {
        InitializeComponent();

        // The view model can be swapped after construction, so RequestClose is wired whenever it
        // changes.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SceneManagerViewModel vm)
                vm.RequestClose = Close;
        };
    }

    private async void OnImportClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SceneManagerViewModel vm) return;

        var picker = StorageProvider;
        var files = await picker.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import scene from JSON",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("MonitorSwitcher scene JSON")
                {
                    Patterns = new[] { "*.json" },
                    MimeTypes = new[] { "application/json" },
                },
                FilePickerFileTypes.All,
            },
        });
        // A cancelled picker gives an empty list, which ends up here as null and returns without
        // touching the scenes.
        var file = files is { Count: > 0 } ? files[0] : null;
        if (file is null) return;

        try
        {
            await using var stream = await file.OpenReadAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            // Every profile in the imported store is appended, with no check against scenes
            // already in the list, so importing the same file twice lists each scene twice.
            var store = SceneExportConverter.ImportFromJson(doc.RootElement);
            foreach (var kvp in store.Profiles)
            {
                vm.Scenes.Add(kvp.Value);
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so an exception escaping it would reach the UI thread;
            // parse or read failures are caught and written to the console, and the scene list
            // stays as it was.
            Console.WriteLine($"Import failed: {ex.Message}");
        }
    }

    private async void OnExportClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SceneManagerViewModel vm) return;

        var picker = StorageProvider;
        var file = await picker.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export scenes as JSON",
            SuggestedFileName = "shadow-scene-manager.json",
            DefaultExtension = "json",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("MonitorSwitcher scene JSON")
                {
                    Patterns = new[] { "*.json" },
                    MimeTypes = new[] { "application/json" },
                },
            },
        });
        if (file is null) return;

        try
        {
            // Export writes the scenes in the view model's list as they stand now.
            var store = new ProfileStore(vm.Scenes);
            var doc = SceneExportConverter.ExportToJsonDocument(store, false);
            var json = JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true,
            });
            // OpenWriteAsync does not clear the file first; if the new JSON is shorter than what
            // the file already held, old bytes may be left after it.
            await using var stream = await file.OpenWriteAsync();
            using var writer = new StreamWriter(stream);
            await writer.WriteAsync(json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Export failed: {ex.Message}");
        }
    }
}
