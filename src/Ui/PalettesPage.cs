/*
 * Shows the stored palettes in a side list grouped by project, and the selected palette's colours
 * as tiles in the main card, with buttons to create, rename, delete, import and export palettes
 * and to build one from a picture. Edits are written to App.Data, whose Changed event marks the
 * page stale and redraws it at once only when visible; Shown redraws a stale page later. Render is
 * the one place that rebuilds both the list and the tiles from App.Data, and it also moves the
 * selection when the selected palette no longer exists. Dragging one tile onto another passes the
 * dragged colour's id and the target's position to App.Data.MoveColour.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>Palettes across projects, and their colours.</summary>
public sealed class PalettesPage : PageBase
{
    public override string Title => "Palettes";
    /// <summary>
    /// _detail is assigned in the constructor because it wraps controls built there; _list is
    /// emptied and refilled by every Render.
    /// </summary>
    private readonly StackPanel _list = new(), _detail;
    private readonly TextBlock _name = Kit.T("", 20, null, true), _sub = Kit.T("", 12.5, Kit.Dim);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);
    private readonly WrapPanel _tiles = new();
    private readonly TextBlock _empty = Kit.T("No palette yet. Make one, import a file, or drop a picture here to get its main colours.", 13, Kit.Dim, wrap: true);
    private readonly Picker _format = new(190);
    /// <summary>
    /// Id of the palette shown in the detail card; 0 means none, and Render replaces any id that is
    /// not among the current palettes.
    /// </summary>
    private long _selected;
    /// <summary>
    /// _dragFrom and _dragId are shared by every tile: a press on a tile records its point and
    /// colour id, and the move handler of that same tile compares against them.
    /// </summary>
    private Point _dragFrom;
    private long _dragId;
    /// <summary>
    /// Starts true so the first Shown renders; set again whenever data changes, so a hidden page
    /// redraws when it is next shown.
    /// </summary>
    private bool _stale = true;

    public PalettesPage()
    {
        var newPalette = Kit.Btn("New palette", New);
        var import = Kit.Btn("Import", Import, ghost: true);
        var fromPicture = Kit.Btn("Palette from a picture", () => { var file = Kit.AskImage(); if (file != null) Dropped(file); }, ghost: true);
        var side = Kit.Card(Kit.Stack(12, Kit.Stack(8, newPalette, import, fromPicture), new Border { Height = 1, Background = Kit.Line }, _list));
        side.VerticalAlignment = VerticalAlignment.Top;

        // Picker values are indices into Exchange.TextFormats, plus one extra value equal to its
        // length for the PNG sheet; with three text formats, PNG gets value 3, and Export treats
        // any value at or past the length as PNG.
        _format.SetOptions(Exchange.TextFormats.Select((f, i) => (f.Label, (long)i)).Append(("PNG swatch sheet", Exchange.TextFormats.Length)));
        var addCurrent = Kit.Btn("Add the current colour", () =>
        {
            // Stores the current colour without alpha, and attaches a name only when Named.Nearest
            // reports an exact match; a near match leaves the name empty.
            if (_selected > 0) { var (name, _, exact) = Named.Nearest(App.Colour.Opaque); App.Data.AddColour(_selected, App.Colour.Opaque, exact ? name : ""); }
        });
        var editPalette = Kit.Btn("Rename", EditPalette, ghost: true);
        var export = Kit.Btn("Export", Export, ghost: true);
        var delete = Kit.Btn("Delete palette", DeletePalette, ghost: true);

        _detail = Kit.Stack(14,
            Kit.Bar(Kit.Stack(2, _name, _sub), null, addCurrent, editPalette, delete),
            _tiles,
            Kit.T("Click a colour to make it the current one. Drag a colour onto another to move it there.", 12, Kit.Faint, wrap: true),
            new Border { Height = 1, Background = Kit.Line },
            Kit.Flow("Export as", _format, export),
            _note);
        // _detail and _empty share one grid cell, and Render makes exactly one of them visible.
        var body = new Grid();
        body.Children.Add(_detail);
        body.Children.Add(_empty);
        var main = Kit.Card(body, 20);

        Content = Kit.Row(14, new double[] { 1, 3 }, side, main);
        // While hidden only the flag is set, so changes made elsewhere cost no redraw until Shown.
        App.Data.Changed += () => { _stale = true; if (IsVisible) Render(); };
    }

    public override void Shown()
    {
        // Clears any message left from the last visit.
        _note.Text = "";
        if (_stale) Render();
    }

    private void Say(string text, bool problem = false) => Kit.Say(_note, text, problem);

    // ---- redraw ----

    private void Render()
    {
        _stale = false;
        var all = App.Data.Palettes();
        // After a delete, or at start with 0, the selection falls back to the first palette, or to
        // 0 when there are none.
        if (all.All(p => p.Id != _selected)) _selected = all.FirstOrDefault()?.Id ?? 0;

        _list.Children.Clear();
        string? project = null;
        foreach (var palette in all)
        {
            // A heading is added whenever the project differs from the previous palette's, and
            // project starts as null, so the first palette always gets one, even with an empty
            // project; palettes of one project share a heading only when they come in a row.
            if (palette.Project != project)
            {
                project = palette.Project;
                var caption = Kit.Caption(project == "" ? "No project" : project);
                // The first heading has no top margin; later ones get 12 to separate the groups.
                caption.Margin = new(4, _list.Children.Count == 0 ? 0 : 12, 0, 4);
                _list.Children.Add(caption);
            }
            bool current = palette.Id == _selected;
            var row = new Border { Padding = new(10, 7, 10, 7), CornerRadius = new(6), Cursor = Cursors.Hand };
            row.Background = current ? (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Selected"] : System.Windows.Media.Brushes.Transparent;
            row.Child = Kit.T(palette.Name == "" ? "(no name)" : palette.Name, 13, current ? Kit.Accent : Kit.Fg);
            long id = palette.Id;
            // Clicking a row selects it, clears any old message and redraws at once.
            row.MouseLeftButtonUp += (_, _) => { _selected = id; _note.Text = ""; Render(); };
            _list.Children.Add(row);
        }
        if (all.Count == 0) _list.Children.Add(Kit.T("No palettes yet.", 12.5, Kit.Faint));

        var shown = all.FirstOrDefault(p => p.Id == _selected);
        _detail.Visibility = shown == null ? Visibility.Collapsed : Visibility.Visible;
        _empty.Visibility = shown == null ? Visibility.Visible : Visibility.Collapsed;

        _tiles.Children.Clear();
        // Tiles are cleared before this return, so no old tiles stay behind when nothing is
        // selected.
        if (shown == null) return;
        var colours = App.Data.Colours(shown.Id);
        _name.Text = shown.Name == "" ? "(no name)" : shown.Name;
        // For example "Brand   ·   5 colours", or "1 colour" with no project part when the project
        // is empty.
        _sub.Text = (shown.Project != "" ? shown.Project + "   ·   " : "") + (colours.Count == 1 ? "1 colour" : $"{colours.Count} colours");
        foreach (var swatch in colours) _tiles.Children.Add(Tile(swatch));
        if (colours.Count == 0) _tiles.Children.Add(Kit.T("No colours in this palette yet. Pick one, then use \"Add the current colour\".", 12.5, Kit.Faint, wrap: true));
    }

    /// <summary>
    /// Builds one tile: clicking the chip makes the colour current, the links copy, edit or remove
    /// it, and the drag handlers let it be dropped on another tile to reorder.
    /// </summary>
    private FrameworkElement Tile(Swatched c)
    {
        var chip = new Border { Height = 64, Background = Kit.B(c.Colour.ToColor()), CornerRadius = new(7, 7, 0, 0) };
        // An unnamed colour shows its hex as the title, so the hex appears twice.
        var printed = Kit.T(c.Name != "" ? c.Name : c.Colour.Hex(true, true), 13, null, true);
        var hex = Kit.T(c.Colour.Hex(true, true), 11.5, Kit.Dim);
        hex.FontFamily = Kit.Mono;
        var note = Kit.T(c.Note, 11.5, Kit.Faint, wrap: false);
        // The note does not wrap, so the tooltip carries the full text; an empty note gets no
        // tooltip.
        note.ToolTip = c.Note == "" ? null : c.Note;
        var edit = Kit.Link("Edit", () => EditColour(c), 11.5);
        var copy = Kit.Link("Copy", () => { string text = Do.Describe(c.Colour); Kit.Copy(text); Toast.Show(c.Colour, text, "Copied"); }, 11.5);
        var remove = Kit.Link("Remove", () => App.Data.DeleteColour(c.Id), 11.5);
        var actions = Kit.Flow(copy, edit, remove);
        actions.Margin = new(0, 4, 0, 0);

        var tile = new Border
        {
            Width = 168, Margin = new(0, 0, 12, 12), Background = Kit.Panel2, BorderBrush = Kit.Line,
            BorderThickness = new(1), CornerRadius = new(8), AllowDrop = true, Cursor = Cursors.Hand
        };
        tile.Child = Kit.Stack(0, chip, new Border { Padding = new(10, 7, 10, 8), Child = Kit.Stack(1, printed, hex, note, actions) });

        chip.MouseLeftButtonUp += (_, _) => App.SetColour(c.Colour);

        // drag a colour onto another to move it there
        tile.PreviewMouseLeftButtonDown += (_, e) => { _dragFrom = e.GetPosition(null); _dragId = c.Id; };
        tile.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragId != c.Id) return;
            var at = e.GetPosition(null);
            // The pointer must travel 6 pixels or more on either axis before a drag begins; a move
            // of 4 right and 5 down still counts as a click, 7 right starts a drag.
            if (Math.Abs(at.X - _dragFrom.X) < 6 && Math.Abs(at.Y - _dragFrom.Y) < 6) return;
            // Cleared before DoDragDrop, which runs until the drop ends, so this press cannot
            // start a second drag.
            _dragId = 0;
            DragDrop.DoDragDrop(tile, new DataObject("Swatch.Colour", c.Id), DragDropEffects.Move);
        };
        // Only data in the "Swatch.Colour" format is accepted; anything else shows no drop effect.
        tile.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent("Swatch.Colour") ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
        tile.Drop += (_, e) =>
        {
            // Other data, and a tile dropped on itself, are ignored and left unhandled.
            if (e.Data.GetData("Swatch.Colour") is not long dragged || dragged == c.Id) return;
            e.Handled = true;
            // The target position is this tile's index in the palette's current order; with order
            // [5, 9, 2], dropping onto colour 2 passes index 2.
            var order = App.Data.Colours(c.PaletteId).Select(x => x.Id).ToList();
            App.Data.MoveColour(dragged, order.IndexOf(c.Id));
        };
        return tile;
    }

    // ---- actions ----

    private void New()
    {
        // The project field is pre-filled with the selected palette's project, so new palettes
        // land in the same group.
        string[]? r = Prompt.Ask(Window.GetWindow(this), "New palette",
            ("Name", "", ""),
            ("Project (optional)", App.Data.PaletteById(_selected)?.Project ?? "", "Palettes with the same project are listed together."));
        // Cancelling, or a blank name, creates nothing.
        if (r == null || r[0].Trim() == "") return;
        _selected = App.Data.AddPalette(r[0], r[1]);
        Render();
    }

    private void EditPalette()
    {
        if (App.Data.PaletteById(_selected) is not { } p) return;
        string[]? r = Prompt.Ask(Window.GetWindow(this), "Palette",
            ("Name", p.Name, ""), ("Project (optional)", p.Project, "Palettes with the same project are listed together."));
        if (r == null || r[0].Trim() == "") return;
        App.Data.UpdatePalette(p.Id, r[0], r[1]);
    }

    private void DeletePalette()
    {
        if (App.Data.PaletteById(_selected) is not { } p) return;
        if (System.Windows.MessageBox.Show(Window.GetWindow(this), $"Delete the palette \"{p.Name}\" and its colours? This cannot be undone.",
            "Swatch", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        App.Data.DeletePalette(p.Id);
    }

    private void EditColour(Swatched c)
    {
        string[]? r = Prompt.Ask(Window.GetWindow(this), "Colour",
            ("Name", c.Name, ""), ("Note", c.Note, ""), ("Value", c.Colour.Hex(true, true), "Any colour value: HEX, rgb(), hsl(), a CSS name."));
        if (r == null) return;
        // An unreadable value changes nothing, not even the name or note; a readable one is stored
        // without alpha.
        if (!Rgb.TryParse(r[2], out var colour)) { Say("That value is not a colour Swatch can read; nothing was changed.", true); return; }
        App.Data.UpdateColour(c.Id, colour.Opaque, r[0], r[1]);
    }

    private void Export()
    {
        if (_selected == 0) return;
        var doc = App.Data.Doc(_selected);
        int choice = (int)_format.Value;
        // Characters not allowed in file names become '-', so "a/b" suggests "a-b"; an empty name
        // suggests "palette".
        string name = doc.Name == "" ? "palette" : new string(doc.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray());
        if (choice >= Exchange.TextFormats.Length)
        {
            Kit.Save(_note, name, "png", "PNG picture", file => { Exchange.WritePng(doc, file); return "Saved the swatch sheet to " + file; });
            return;
        }
        var (key, _, extension) = Exchange.TextFormats[choice];
        // Writes the text from Exchange.Write for the chosen format key, using that format's
        // extension and label in the save dialog.
        Kit.Save(_note, name, extension, Exchange.TextFormats[choice].Label,
            file => { File.WriteAllText(file, Exchange.Write(doc, key)); return $"Saved {doc.Colours.Count} colours to {file}"; });
    }

    private void Import()
    {
        var dialog = new OpenFileDialog { Filter = "Palette files|*.css;*.scss;*.json;*.txt;*.gpl|All files|*.*" };
        if (dialog.ShowDialog() == true) ImportFile(dialog.FileName);
    }

    private void ImportFile(string file)
    {
        // Only I/O, format, access and JSON errors become a message; any other exception is not
        // caught here.
        try
        {
            var docs = Exchange.Read(File.ReadAllText(file), Path.GetExtension(file), Path.GetFileNameWithoutExtension(file));
            // Each palette read from the file is added, and the selection ends on the last one.
            foreach (var doc in docs) _selected = App.Data.AddPalette(doc);
            Render();
            Say($"Imported {docs.Count} palette{(docs.Count == 1 ? "" : "s")} with {docs.Sum(d => d.Colours.Count)} colours from {Path.GetFileName(file)}.");
        }
        catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException or System.Text.Json.JsonException) { Say("Could not import that file: " + e.Message, true); }
    }

    /// <summary>An image dropped here makes a palette of its main colours; anything else becomes an import.</summary>
    public void Dropped(string file)
    {
        // Anything that is not a picture goes through the normal import.
        if (!Kit.IsPicture(file)) { ImportFile(file); return; }
        try
        {
            // Asks for 8 main colours; a picture with none found makes no palette.
            var colours = ColourTools.MainColours(Picture.Load(file), 8);
            if (colours.Count == 0) { Say("That picture has no colours to take.", true); return; }
            // The palette is named after the file, joins the selected palette's project, and its
            // colours have no name or note.
            var doc = new PaletteDoc(Path.GetFileNameWithoutExtension(file), App.Data.PaletteById(_selected)?.Project ?? "",
                colours.Select(c => new PaletteColour(c, "", "")).ToList());
            _selected = App.Data.AddPalette(doc);
            Render();
            Say($"Made a palette of the {colours.Count} main colours of {Path.GetFileName(file)}, most common first.");
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException or FileFormatException or System.Runtime.InteropServices.COMException or ArgumentException)
        { Say("That file could not be read as a picture.", true); }
    }
}
