using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PdfApp.Localization;

namespace PdfApp.Views;

/// <summary>
/// The start page's quick tools and recent-file list, and the ribbon's way to the
/// page pictures.
/// </summary>
public partial class MainWindow
{
    // A tile that names a job and runs it when clicked.
    private void AddStartTool(Panel tools, string icon, string titleKey, string tipKey, Action start)
    {
        var tile = ToolTile(icon, Loc.T(titleKey));
        ToolTip.SetTip(tile, Loc.T(tipKey));
        tile.Click += (_, _) => start();
        tools.Children.Add(tile);
    }

    // Combining picks its own files, PDFs and pictures; every other tile first asks
    // for the PDF it works on and runs once that document is open.
    private void StartCombine() => OnCreateFromFilesClick(this, new RoutedEventArgs());
    private void StartSplit() => OpenThenRun("Start.Split", () => _ = RunPageCommandAsync("split"));
    private void StartReduce() => OpenThenRun("Start.Reduce", () => ReduceSize_Click(this, new RoutedEventArgs()));
    private void StartToPictures() => OpenThenRun("Start.ToPictures", ExportPagesAsImages);
    private void StartToText() => OpenThenRun("Start.ToText", () => OnExportTextClick(this, new RoutedEventArgs()));
    private void StartPassword() => OpenThenRun("Start.Password", () => OnPasswordClick(this, new RoutedEventArgs()));
    private void StartClean() => OpenThenRun("Start.Clean", () => OnSanitizeClick(this, new RoutedEventArgs()));
    private void StartPrint() => OpenThenRun("Start.Print", () => _ = PrintAsync());

    private void OnClearRecentClick(object? sender, RoutedEventArgs e)
    {
        RecentFiles.Clear();
        BuildStartPage();
    }

    // Only the list is drawn again, so the search box keeps its focus.
    private void OnStartSearchChanged(object? sender, TextChangedEventArgs e)
    {
        _startFilter = (sender as TextBox)?.Text ?? string.Empty;
        FillStartRecent();
    }

    private void OnExportPicturesClick(object? sender, RoutedEventArgs e) => ExportPagesAsImages();
}
