/*
 * Shows the application's current colour as a swatch, its hex, its nearest CSS name, and one row
 * per output format with copy and shortcut-format controls. A typed value, a click on a loaded
 * picture or a history chip passes its colour to App.SetColour, and the ColourChanged event then
 * calls Render to refresh every field. The history is rebuilt lazily: data changes mark it stale,
 * and it is redrawn at once only if the page is visible, otherwise on the next Shown. The custom
 * format template is saved to settings on every edit and rendered with the built-in formats.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Swatch.Core;

namespace Swatch.Ui;

public sealed class PickerPage: PageBase
{
	public override string Title => "Picker";

	readonly Border _swatch = new() { Width = 132, Height = 132, CornerRadius = new(12), BorderBrush = Kit.Line,
		BorderThickness = new(1) };
	readonly TextBox _input = Kit.Input(320, "");
	readonly TextBlock _inputNote = Kit.T("", 12, Kit.Bad), _named = Kit.T("", 12.5, Kit.Dim),
		_big = Kit.T("", 26, null, true);
	readonly TextBlock _historyNote = Kit.T("", 12, Kit.Dim);
	/// <summary>
	/// Maps a format key to its value text and its shortcut link; AddRow fills it and Render reads
	/// it.
	/// </summary>
	readonly Dictionary<string, (TextBlock Text, TextBlock Use)> _rows = new();
	readonly TextBox _custom = Kit.Input();
	readonly WrapPanel _history = new();
	readonly Image _image = new() { Stretch = Stretch.Uniform, MaxHeight = 380,
		HorizontalAlignment = HorizontalAlignment.Left, Cursor = System.Windows.Input.Cursors.Cross };
	readonly Border _imageHolder;
	readonly TextBlock _imageNote = Kit.T("Drop a picture anywhere on this window, or choose one, then click a " +
		"pixel in it.", 12.5, Kit.Dim, italic: true);
	Picture? _picture;
	/// <summary>
	/// _typing keeps Render from overwriting the input while a typed value is applied; _stale
	/// starts true so the first Shown builds the history.
	/// </summary>
	bool _typing, _stale = true;

	public PickerPage()
	{
		_big.FontFamily = Kit.Mono;

		_input.TextChanged += (_, _) =>
		{
			// Only edits made while the box has keyboard focus are parsed, so Render writing the
			// hex back into it does not start another round.
			if(!_input.IsKeyboardFocusWithin)
				return;

			var text = _input.Text.Trim();
			if(text is "")
			{
				_inputNote.Text = "";
				return;
			}

			if(!Rgb.TryParse(text, out var colour))
			{
				_inputNote.Text = "That is not a colour value Swatch can read.";
				return;
			}

			_inputNote.Text = "";
			// _typing is set around SetColour so the Render it triggers leaves the user's text,
			// such as "rgb(1,2,3)", as typed instead of replacing it with hex.
			_typing = true;
			App.SetColour(colour);
			_typing = false;
		};
		_input.KeyDown += (_, e) =>
		{
			// Enter adds the Opaque form of the parsed colour to the history; an unreadable value
			// adds nothing.
			if(e.Key is Key.Return && Rgb.TryParse(_input.Text, out var colour))
				App.Data.AddHistory(colour.Opaque);
		};

		var pick = Kit.Btn("Pick from the screen", PickFromWindow);
		var save = Kit.Btn("Save to a palette", () => PaletteMenu.Open(_swatch, App.Colour.Opaque), true);

		var main = new DockPanel();
		DockPanel.SetDock(_swatch, Dock.Left);
		_swatch.Margin = new(0, 0, 22, 0);
		main.Children.Add(_swatch);
		main.Children.Add(Kit.Stack(10,
			_big,
			_named,
			Kit.Field("Type or paste a colour to convert it", _input, "HEX, rgb(), hsl(), hsv(), cmyk(), three " +
				"numbers, or a CSS colour name. Press Enter to add it to the history."),
			_inputNote,
			Kit.Flow(pick, save, Kit.T("", 12, Kit.Faint))));

		var values = new Grid();
		values.ColumnDefinitions.Add(new() { Width = new(190) });
		values.ColumnDefinitions.Add(new());
		values.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		values.ColumnDefinitions.Add(new() { Width = new(150) });
		foreach(var format in Formats.All)
			AddRow(format.Key, format.Label, format.Note, values);

		// The custom row uses the key "custom", and Formats.Write fills it from the template in
		// settings.
		AddRow("custom", "Custom", "Your own format, written below.", values);
		_custom.Text = App.Cfg.CustomFormat;
		_custom.FontFamily = Kit.Mono;
		_custom.TextChanged += (_, _) =>
		{
			App.Cfg.CustomFormat = _custom.Text;
			App.Data.SaveSettings();
			Render();
		};

		var choose = Kit.Btn("Choose a picture", () =>
		{
			var file = Kit.AskImage();
			if(file is not null)
				LoadImage(file);
		}, true);

		_imageHolder = new() { Child = _image, Visibility = Visibility.Collapsed,
			BorderBrush = Kit.Line, BorderThickness = new(1), HorizontalAlignment = HorizontalAlignment.Left };
		_image.MouseMove += (_, e) =>
		{
			if(PixelAt(e) is (var x, var y, var colour))
				_imageNote.Text = $"{colour.Hex()}   at {x}, {y}{Area}   ·   click to pick";
		};
		_image.MouseLeftButtonUp += (_, e) =>
		{
			if(PixelAt(e) is not (_, _, var colour))
				return;

			App.Data.AddHistory(colour);
			App.SetColour(colour);
			var copied = Do.Describe(colour);
			Kit.Copy(copied);
			Toast.Show(colour, copied, "Copied");
		};

		var clear = Kit.Link("Clear the history", () => App.Data.ClearHistory(), 12.5);
		Content = Kit.Stack(14,
			Kit.Card(main, 20),
			Kit.Titled("Every format", Kit.Stack(10,
				values,
				Kit.Field("Custom format", _custom,
					"{r} {g} {b} {a}: 0 to 255     {r%} {g%} {b%} {a%}: 0 to 100     {rf} {gf} {bf} {af}: 0 to 1\n" +
					"{hex} {HEX}: rrggbb     {rr} {gg} {bb} {aa} and {RR} {GG} {BB} {AA}: two hex digits\n" +
					"{h} {s} {l}: HSL     {hv} {sv} {v}: HSV     {c} {m} {y} {k}: CMYK     {name}: nearest CSS name"),
				Kit.T("\"Shortcut copies this\" marks the format the pick shortcut and the notification-area menu " +
					"put on the clipboard.", 12, Kit.Faint, italic: true))),
			Kit.Titled("Pick from a picture", Kit.Stack(10, Kit.Bar(_imageNote, null, choose), _imageHolder)),
			Kit.Titled("History", Kit.Stack(10, Kit.Bar(_historyNote, null, clear), _history)));

		App.ColourChanged += Render;
		App.Data.Changed += () =>
		{
			_stale = true;

			if(IsVisible)
				RenderHistory();
		};
		App.HotkeysChanged += Render;
		Render();
	}

	/// <summary>
	/// Empty for a sample size of 1 or less; with 5 it reads "average of 5 × 5".
	/// </summary>
	string Area => App.Cfg.Sample <= 1 ? "" : $"   ·   average of {App.Cfg.Sample} × {App.Cfg.Sample}";

	async void PickFromWindow()
	{
		// The window is hidden and 220 ms pass before Do.Pick runs, giving it time to leave the
		// screen; it is shown again only if App.Allowed.
		Window.GetWindow(this)?.Hide();
		await Task.Delay(220);
		await Do.Pick();

		if(App.Allowed)
			App.ShowMain();
	}

	public override void Shown()
	{
		Render();
		if(_stale)
			RenderHistory();
	}

	void Render()
	{
		var colour = App.Colour;
		_swatch.Background = Kit.B(colour.ToColor());
		_big.Text = colour.Hex();

		var (name, _, exact) = Named.Nearest(colour);
		_named.Text = exact ? "CSS name: " + name : "Nearest CSS name: " + name;

		if(!_typing && !_input.IsKeyboardFocusWithin)
			_input.Text = colour.Hex();

		var current = App.Cfg.CopyFormat;
		foreach(var (key, (text, use)) in _rows)
		{
			text.Text = Formats.Write(colour, key, App.Cfg.CustomFormat);

			// A row is marked active when its key is the configured copy format; if that key
			// matches no row, the hex row is marked instead.
			var active = key == current || key is "hex" && !_rows.ContainsKey(current);
			use.Text = active ? "✓ Shortcut copies this" : "Use for the shortcut";
			use.Foreground = active ? Kit.Good : Kit.Faint;
		}
	}

	void RenderHistory()
	{
		_stale = false;

		var list = App.Data.History(Db.HistoryLimit);
		_history.Children.Clear();
		foreach(var colour in list)
			_history.Children.Add(Kit.Chip(colour, 28, () =>
			{
				App.SetColour(colour);
				var text = Do.Describe(colour);
				Kit.Copy(text);
				Toast.Show(colour, text, "Copied");
			}));

		// With no history the note shows the pick shortcut; otherwise it gives the count listed
		// out of Db.HistoryLimit.
		_historyNote.Text = list.Count is 0
			? "Nothing picked yet. Press " + Hotkeys.Text(App.Cfg.PickKey.Mods, App.Cfg.PickKey.Key) +
				" anywhere to pick a colour."
			: $"The last {list.Count} of up to {Db.HistoryLimit}, newest first. Click one to copy it.";
	}

	public void LoadImage(string file)
	{
		try
		{
			_picture = Picture.Load(file);
			_image.Source = _picture.ToBitmap();
			// Pictures narrower than 400 pixels scale with nearest-neighbour so single pixels stay
			// sharp; larger ones use Fant smoothing.
			RenderOptions.SetBitmapScalingMode(_image,
				_picture.Width < 400 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Fant);
			_imageHolder.Visibility = Visibility.Visible;
			_imageNote.Text = $"{Path.GetFileName(file)}   ·   {_picture.Width} × {_picture.Height}   ·   " +
				"click a pixel to pick it";
			Kit.Reveal(_imageHolder);
		}
		catch(Exception error) when(error is IOException or NotSupportedException or UnauthorizedAccessException or
			FileFormatException or COMException or ArgumentException)
		{
			// Only these exception types are caught and logged; any other exception propagates.
			_imageNote.Text = "That file could not be read as a picture.";
			Log.Write($"Open picture: {error.Message}");
		}
	}

	(int X, int Y, Rgb Colour)? PixelAt(MouseEventArgs e)
	{
		// No pixel is reported before a picture loads or before the image has a laid-out width,
		// which would make the scaling divide by zero.
		if(_picture is null || _image.ActualWidth <= 0)
			return null;

		var at = e.GetPosition(_image);
		// The mouse position is scaled from displayed to source pixels and clamped to the picture:
		// a click at 150 on a 300-wide display of an 800-wide picture gives x 400.
		var x = Math.Clamp((int)(at.X / _image.ActualWidth * _picture.Width), 0, _picture.Width - 1);
		var y = Math.Clamp((int)(at.Y / _image.ActualHeight * _picture.Height), 0, _picture.Height - 1);
		// The colour uses the Sample setting, so it can be an average over Sample × Sample pixels,
		// as the Area text reports.
		return (x, y, _picture.Average(x, y, App.Cfg.Sample));
	}

	void AddRow(string key, string label, string note, Grid values)
	{
		// The index is read before the row definition is added, so each call appends one row below
		// the previous ones.
		var row = values.RowDefinitions.Count;
		values.RowDefinitions.Add(new() { Height = GridLength.Auto });

		var name = Kit.T(label, 12.5, Kit.Dim);

		if(note != "")
			name.ToolTip = note;

		var text = Kit.T("", 14);
		text.FontFamily = Kit.Mono;
		var copy = Kit.Btn("Copy", () =>
		{
			// Copy formats the colour current at click time, not the value shown when the row was
			// built.
			var line = Formats.Write(App.Colour, key, App.Cfg.CustomFormat);
			Kit.Copy(line);
			Toast.Show(App.Colour, line, "Copied");
		}, true);

		var use = Kit.Link("", () =>
		{
			App.Cfg.CopyFormat = key;
			App.Data.SaveSettings();
			Render();
		});
		use.HorizontalAlignment = HorizontalAlignment.Right;

		foreach(var (element, column) in new (FrameworkElement Element, int Column)[]
			{ (name, 0), (text, 1), (copy, 2), (use, 3) })
		{
			element.VerticalAlignment = VerticalAlignment.Center;
			// Every column except the Copy button gets a 12-pixel gap on its right.
			element.Margin = new(0, 4, column is 2 ? 0 : 12, 4);
			Grid.SetRow(element, row);
			Grid.SetColumn(element, column);
			values.Children.Add(element);
		}

		// Adding a key a second time replaces its entry, so Render then updates only the newest
		// row for that key.
		_rows[key] = (text, use);
	}
}
