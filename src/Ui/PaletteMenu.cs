/*
 * Builds a context menu under an anchor listing the stored palettes and a "New palette…" entry,
 * and saves the given colour into the one clicked. The new entry first asks for a name and
 * optional project through the modal Prompt, creates that palette, then saves into it. Each save
 * stores the CSS name only on an exact match, shows a toast, then runs the optional callback.
 */
using System.Windows;
using System.Windows.Controls;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>A pop-up menu for saving a colour to a palette.</summary>
public static class PaletteMenu
{
	/// <summary>The palettes, a divider, then a new one.</summary>
	public static void Open(FrameworkElement anchor, Rgb colour, Action? done = null)
	{
		// When App.Allowed is false nothing opens, and the callback never runs.
		if(!App.Allowed)
			return;

		var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
		foreach(var palette in App.Data.Palettes())
		{
			// Underscores are doubled because WPF reads a single underscore in a menu header as an
			// access-key marker, so project "Web" and name "a_b" display as "Web / a_b".
			var name = ((palette.Project is "" ? "" : palette.Project + " / ") + palette.Name).Replace("_", "__");
			var item = new MenuItem { Header = name };
			item.Click += (_, _) => Add(palette.Id, colour, done);
			menu.Items.Add(item);
		}

		// The divider is added only when at least one palette was listed.
		if(menu.Items.Count > 0)
			menu.Items.Add(new Separator());

		var create = new MenuItem { Header = "New palette…" };
		create.Click += (_, _) =>
		{
			var answer = Prompt.Ask(Window.GetWindow(anchor), "New palette",
				("Name", "", ""),
				("Project (optional)", "", "Palettes with the same project are listed together."));
			// A cancelled prompt or a name that is blank after trimming creates nothing; the name
			// passed on is not trimmed.
			if(answer is null || answer[0].Trim() is "")
				return;

			Add(App.Data.AddPalette(answer[0], answer[1]), colour, done);
		};
		menu.Items.Add(create);
		menu.IsOpen = true;
	}

	static void Add(long palette, Rgb colour, Action? done)
	{
		var (name, _, exact) = Named.Nearest(colour);
		App.Data.AddColour(palette, colour, exact ? name : "");
		Toast.Show(colour, colour.Hex(), "Saved to " + (App.Data.PaletteById(palette)?.Name ?? "palette"));

		done?.Invoke();
	}
}

/// <summary>A small window with some text boxes and OK and Cancel buttons.</summary>
public sealed class Prompt: Window
{
	readonly List<TextBox> _boxes = new();

	Prompt(Window? owner, string title, (string, string, string)[] fields)
	{
		Title = title;
		// A missing or hidden owner is dropped, so the dialog centres on the screen instead.
		Owner = owner is not null && owner.IsVisible ? owner : null;
		WindowStartupLocation = Owner is not null ? WindowStartupLocation.CenterOwner
			: WindowStartupLocation.CenterScreen;
		SizeToContent = SizeToContent.Height;
		Width = 440;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		Background = Kit.Bg;
		FontFamily = new("Segoe UI");

		var stack = new StackPanel();
		stack.Margin = new(22);

		foreach(var (label, value, hint) in fields)
		{
			var box = Kit.Input(value: value);
			_boxes.Add(box);
			var field = Kit.Field(label, box, hint == "" ? null : hint);
			field.Margin = new(0, 0, 0, 14);
			stack.Children.Add(field);
		}

		var ok = Kit.Btn("OK", () => DialogResult = true);
		ok.IsDefault = true;

		var cancel = Kit.Btn("Cancel", () => DialogResult = false, true);
		cancel.IsCancel = true;

		stack.Children.Add(Kit.Flow(ok, cancel));
		Content = stack;

		Loaded += (_, _) =>
		{
			_boxes[0].Focus();
			_boxes[0].SelectAll();
		};
	}

	/// <summary>Shows a prompt, and gives back the boxes' text, or <see langword="null"/> if it was cancelled.</summary>
	public static string[]? Ask(Window? owner, string title, params (string Label, string Value, string Hint)[] fields)
	{
		var prompt = new Prompt(owner, title, fields);
		// Texts come back in field order, so answer[0] is the first field; any close without OK
		// gives null.
		return prompt.ShowDialog() is true ? prompt._boxes.Select(b => b.Text).ToArray() : null;
	}
}
