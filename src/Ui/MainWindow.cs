using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>The window that holds the pages, their titles listed down its side.</summary>
public sealed class MainWindow : Window
{
    private readonly PickerPage _picker = new();
    private readonly LicencePage _licence = new();
    private readonly List<PageBase> _pages;
    private readonly Dictionary<PageBase, Border> _tabs = new();
    private readonly ScrollViewer _body = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(24, 20, 24, 24) };
    private readonly TextBlock _note = Kit.T("", 12, Kit.Good, wrap: true);
    private PageBase? _current;

    /// <summary>Set by Quit, so closing ends the window rather than hiding it.</summary>
    public bool Quitting { get; set; }

    public MainWindow()
    {
        _pages = [_picker, new PalettesPage(), new ToolsPage(), new RulerPage(), new SettingsPage(), _licence];
        Title = "Swatch";
        Width = 1120; Height = 780; MinWidth = 760; MinHeight = 480;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var nav = new StackPanel { Width = 190, Margin = new(12, 20, 0, 12) };
        foreach (var page in _pages)
        {
            var tab = new Border { Padding = new(14, 9, 14, 9), CornerRadius = new(6), Cursor = Cursors.Hand, Child = Kit.T(page.Title, 13.5, Kit.Fg) };
            tab.MouseLeftButtonUp += (_, _) => Show(page);
            _tabs[page] = tab;
            nav.Children.Add(tab);
        }
        _note.Margin = new(14, 16, 8, 0);
        nav.Children.Add(_note);

        var root = new DockPanel();
        DockPanel.SetDock(nav, Dock.Left);
        root.Children.Add(nav);
        root.Children.Add(_body);
        Content = root;

        // "Drop a picture anywhere on this window": a page of palettes takes every file, any other
        // page opens the first picture on the Picker page.
        AllowDrop = true;
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
            if (_current is PalettesPage palettes) foreach (var file in files) palettes.Dropped(file);
            else if (files.FirstOrDefault(Kit.IsPicture) is { } picture) OpenImage(picture);
        };
        // A page is brought up to date when it can be seen, since changes made while the window
        // was hidden only marked it stale.
        IsVisibleChanged += (_, _) => { if (IsVisible) _current?.Shown(); };
        // The app lives on in the tray; only Quit closes the window.
        Closing += (_, e) =>
        {
            if (Quitting) return;
            e.Cancel = true;
            Hide();
            App.Idle();
        };
        ApplyLicence();
    }

    /// <summary>Shows the page with this title.</summary>
    public void Go(string page)
    {
        if (_pages.FirstOrDefault(p => p.Title == page) is { } found) Show(found);
    }

    /// <summary>Opens a picture on the Picker page, to pick from it.</summary>
    public void OpenImage(string file)
    {
        Show(_picker);
        if (_current == _picker) _picker.LoadImage(file);
    }

    /// <summary>While locked only the Licence page can be reached, and it is shown.</summary>
    public void ApplyLicence()
    {
        foreach (var (page, tab) in _tabs)
            tab.Visibility = App.Allowed || page == _licence ? Visibility.Visible : Visibility.Collapsed;
        if (!App.Allowed) Show(_licence);
        else if (_current == null) Show(_picker);
    }

    /// <summary>Every palette in one JSON file, which works while locked too.</summary>
    public void ExportAll()
    {
        var docs = App.Data!.Palettes().Select(p => App.Data.Doc(p.Id)).ToList();
        Kit.Save(_note, "Swatch palettes", "json", "JSON", file =>
        {
            File.WriteAllText(file, Exchange.Write(docs, "json"));
            return $"Saved {docs.Count} palette{(docs.Count == 1 ? "" : "s")} to {file}";
        });
    }

    private void Show(PageBase page)
    {
        // A locked copy keeps to the Licence page, whatever asked for another.
        if (!App.Allowed) page = _licence;
        _current = page;
        _body.Content = page;
        _body.ScrollToTop();
        foreach (var (other, tab) in _tabs)
        {
            // A resource reference, so the highlight follows a change of theme.
            if (other == page) tab.SetResourceReference(Border.BackgroundProperty, "Selected");
            else tab.Background = Brushes.Transparent;
        }
        if (IsVisible) page.Shown();
    }
}
