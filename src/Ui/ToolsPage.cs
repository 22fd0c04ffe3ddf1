/*
 * Builds a page of colour tools around the app's current colour: lighter and darker steps,
 * matching colours, a contrast checker and a colour-vision preview. The constructor lays out the
 * fixed controls once and wires the events. Shown refreshes the picker's palette list and then
 * renders everything. RenderColour rebuilds the swatch panels from App.Colour and ends with
 * RenderVision. RenderContrast reparses the two text boxes on every edit. Each render clears its
 * panel's children before adding new ones, so repeated calls replace the old content rather than
 * pile up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Swatch.Core;
using static Swatch.Ui.Kit;

namespace Swatch.Ui;

/// <summary>Colour tools: lighter and darker, complementary pairs, contrast, and colour-blindness help.</summary>
public sealed class ToolsPage : PageBase
{
    public override string Title => "Colour tools";

    /// <summary>
    /// Filled by RenderColour with the step tiles.
    /// </summary>
    readonly WrapPanel _lighter = new();
    readonly WrapPanel _darker = new();
    /// <summary>
    /// Holds the colour itself, its complement, then the analogous and triadic tiles, in that
    /// order.
    /// </summary>
    readonly WrapPanel _matching = new();
    readonly TextBlock _about = T("", 12.5, Dim);
    /// <summary>
    /// Whatever lands in these boxes is reparsed on each TextChanged, so typing, Swap, the "current
    /// colour" links and suggestion clicks all rerun the check.
    /// </summary>
    readonly TextBox _text = Input(170, ""), _back = Input(170, "");
    /// <summary>
    /// The note is visible only while one of the two fields fails to parse.
    /// </summary>
    readonly TextBlock _ratio = T("", 30, null, bold: true), _contrastNote = T("", 12.5, Bad, italic: true);
    readonly WrapPanel _badges = new();
    // The sample text, drawn on the background, so the reader can see the ratio rather than only read it.
    readonly Border _sample = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(18, 14, 18, 14),
        BorderBrush = Line, BorderThickness = new Thickness(1) };
    readonly TextBlock _sampleNormal = new() { Text = "Normal text: the quick brown fox jumps over the lazy dog.", FontSize = 14, TextWrapping = TextWrapping.Wrap },
        _sampleLarge = new() { Text = "Large text: 18 point, or 14 point bold", FontSize = 24, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Gets one line for each contrast level the pair fails.
    /// </summary>
    readonly StackPanel _suggest = new();
    readonly StackPanel _vision = new();
    /// <summary>
    /// A value of 0 stands for the current colour; any other value is a palette Id, as set up in
    /// Shown.
    /// </summary>
    readonly Picker _visionOf = new(260);

    public ToolsPage()
    {
        _sample.Child = Stack(0, _sampleNormal, _sampleLarge);
        // These defaults are set before the handlers are attached, so nothing renders here; the
        // first RenderContrast happens in Shown.
        _text.Text = "#17222B"; _back.Text = "#FFFFFF";
        _text.TextChanged += (_, _) => RenderContrast();
        _back.TextChanged += (_, _) => RenderContrast();

        var useCurrentText = Link("Use the current colour", () => _text.Text = App.Colour.Opaque.Hex(true, true), 12.5);
        var useCurrentBack = Link("Use the current colour", () => _back.Text = App.Colour.Opaque.Hex(true, true), 12.5);
        // The tuple assigns the boxes one after the other, so RenderContrast runs twice; the first
        // run briefly sees both boxes holding the old background, at 1:1.
        var swap = Btn("Swap", () => (_text.Text, _back.Text) = (_back.Text, _text.Text), filled: true);
        swap.VerticalAlignment = VerticalAlignment.Top;
        swap.Margin = new Thickness(0, 20, 0, 0);

        // Changing the picker redraws only the vision preview, not the other sections.
        _visionOf.Picked += _ => RenderVision();

        Content = Stack(14,
            Titled("Lighter and darker", Stack(6, _about,
                T("Lighter", 12, Dim), _lighter,
                T("Darker", 12, Dim), _darker,
                T("Click any colour to copy it. Right-click to make it the current colour.", 12, Faint))),
            Titled("Matching colours", _matching),
            Titled("Contrast checker", Stack(12,
                Flow(Stack(4, Field("Text colour", _text), useCurrentText), Stack(4, Field("Background colour", _back), useCurrentBack), swap),
                _contrastNote,
                Row(18, new double[] { 1, 2 },
                    Stack(6, T("Contrast ratio", 12, Dim), _ratio, _badges),
                    _sample),
                _suggest,
                T("Checked against the WCAG 2 contrast formula. AA needs 4.5:1 for normal text and 3:1 for large text; AAA needs 7:1 and 4.5:1.", 12, Faint, italic: true))),
            Titled("Colour-blindness preview (a simulation)", Stack(12,
                Flow("Show", _visionOf),
                _vision,
                T("This is a simulation of the common kinds of colour vision deficiency, worked out with a published model. It shows roughly which colours become hard to tell apart; it is not what any one person sees.", 12, Faint, italic: true))));

        // Recompute whenever the colour changes here, not only when the card comes to the front.
        App.ColourChanged += () => { if (IsVisible) RenderColour(); };
    }

    public override void Shown()
    {
        // For example, project "Web" and name "Brand" give "Palette: Web / Brand", while an empty
        // project gives "Palette: Brand".
        var options = new List<(string Name, long Value)> { ("The current colour", 0) };
        options.AddRange(App.Data.Palettes().Select(p => ("Palette: " + (p.Project != "" ? p.Project + " / " : "") + p.Name, p.Id)));
        _visionOf.SetOptions(options);
        // The options are set before rendering, so RenderVision reads the refreshed picker.
        RenderColour(); RenderContrast();
    }

    /// <summary>
    /// Left-click copies the described colour and shows a toast; right-click hands the colour to
    /// App.SetColour.
    /// </summary>
    static StackPanel Tile(Rgb c, string caption)
    {
        var sp = Labelled(c, caption, () => { Kit.Copy(Do.Describe(c)); Toast.Show(c, Do.Describe(c), "Copied"); });
        sp.MouseRightButtonUp += (_, _) => App.SetColour(c);
        return sp;
    }

    void RenderColour()
    {
        var c = App.Colour.Opaque;
        var (name, _, exact) = Named.Nearest(c);
        _about.Text = $"For {c.Hex(true, true)}   ·   {(exact ? "CSS name" : "nearest CSS name")}: {name}";

        // Asks for 5 steps, which fill the lighter and darker rows.
        var (lighter, darker) = ColourTools.Steps(c, 5);
        _lighter.Children.Clear(); _darker.Children.Clear(); _matching.Children.Clear();
        foreach (var x in lighter) _lighter.Children.Add(Tile(x, ""));
        foreach (var x in darker) _darker.Children.Add(Tile(x, ""));
        _matching.Children.Add(Tile(c, "This colour"));
        _matching.Children.Add(Tile(ColourTools.Complementary(c), "Complementary"));
        foreach (var x in ColourTools.Analogous(c)) _matching.Children.Add(Tile(x, "Analogous"));
        foreach (var x in ColourTools.Triadic(c)) _matching.Children.Add(Tile(x, "Triadic"));
        // Called last so that a preview of "The current colour" follows colour changes made here.
        RenderVision();
    }

    void RenderContrast()
    {
        // Both fields are parsed up front, and the text field's message wins when both are
        // unreadable.
        bool okT = Rgb.TryParse(_text.Text, out var t), okB = Rgb.TryParse(_back.Text, out var b);
        _contrastNote.Text = !okT ? "The text colour is not a colour value Swatch can read."
                           : !okB ? "The background colour is not a colour value Swatch can read." : "";
        _contrastNote.Visibility = okT && okB ? Visibility.Collapsed : Visibility.Visible;
        if (!okT || !okB) return;
        // Both colours are reduced to their Opaque form before measuring and before painting the
        // sample.
        t = t.Opaque; b = b.Opaque;
        var c = ColourTools.ContrastOf(t, b);
        _ratio.Text = c.Text;
        _badges.Children.Clear();
        _badges.Children.Add(Badge("AA normal", c.PassAaNormal));
        _badges.Children.Add(Badge("AA large", c.PassAaLarge));
        _badges.Children.Add(Badge("AAA normal", c.PassAaaNormal));
        _badges.Children.Add(Badge("AAA large", c.PassAaaLarge));

        // The sample text in the text colour, drawn on the background itself, so the reader can see the
        // ratio change rather than only read the number.
        _sample.Background = B(b.ToColor());
        _sampleNormal.Foreground = _sampleLarge.Foreground = B(t.ToColor());

        // If it fails, say which ways out there are.
        _suggest.Children.Clear();
        // The levels run from weakest to strongest, and AAA for large text is not offered. For
        // example, a ratio of 4.0 passes 3:1 but fails 4.5:1 and 7:1, giving two lines.
        foreach (var (level, need, passes) in new[] { ("AA for large text (3:1)", Contrast.AaLarge, c.PassAaLarge),
                                                      ("AA for normal text (4.5:1)", Contrast.AaNormal, c.PassAaNormal),
                                                      ("AAA for normal text (7:1)", Contrast.AaaNormal, c.PassAaaNormal) })
        {
            if (passes) continue;
            // A null result means no shade reaches the level; the else branch then suggests
            // changing the background.
            if (ColourTools.NearestPassing(t, b, need) is { } shade)
            {
                // Clicking the chip or the link writes the shade into the text box, and the check
                // reruns on the new pair.
                var chip = Chip(shade, 22, () => _text.Text = shade.Hex(true, true), null);
                chip.Margin = new Thickness(0);
                var link = Link(shade.Hex(true, true) + "  (" + ColourTools.ContrastOf(shade, b).Text + ")", () => _text.Text = shade.Hex(true, true), 12.5);
                link.FontFamily = Kit.Mono;
                var line = Flow("To pass " + level + ", the nearest shade of the text colour is", chip, link);
                line.Margin = new Thickness(0, 0, 0, 6);
                _suggest.Children.Add(line);
            }
            else
            {
                var none = T("No shade of this text colour reaches " + level + " on this background; change the background too.", 12.5, Dim, italic: true);
                none.Margin = new Thickness(0, 0, 0, 6);
                _suggest.Children.Add(none);
            }
        }
    }

    void RenderVision()
    {
        // With 0 selected, the current colour is wrapped as a single nameless palette entry, so
        // both cases share the code below.
        IReadOnlyList<PaletteColour> colours = _visionOf.Value != 0 ? App.Data.Doc(_visionOf.Value).Colours
                                                                    : [new PaletteColour(App.Colour.Opaque, "", "")];
        _vision.Children.Clear();

        // This local Row hides Kit's Row inside the method. It draws one labelled line of chips
        // for one mapping, with a label column 150 wide docked left and the chips wrapping in the
        // remaining space.
        void Row(string title, string about, Func<Rgb, Rgb> map)
        {
            var left = Stack(0, T(title, 13, null, bold: true), T(about, 11.5, Faint));
            left.Width = 150;
            var swatches = new WrapPanel();
            foreach (var x in colours)
            {
                var seen = map(x.Colour);
                // Each chip copies the simulated colour rather than the drawn one, and its label
                // adds the palette name only when there is one.
                swatches.Children.Add(Chip(seen, 34, () => { Kit.Copy(Do.Describe(seen)); Toast.Show(seen, Do.Describe(seen), "Copied"); },
                    seen.Hex(true, true) + (x.Name != "" ? "  ·  " + x.Name : "")));
            }
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(left, Dock.Left);
            row.Children.Add(left);
            row.Children.Add(swatches);
            _vision.Children.Add(row);
        }

        // The unmapped row comes first, as the reference for the simulated rows below it.
        Row("As drawn", "full colour vision", c => c);
        foreach (var (kind, title, about) in ColourTools.Visions)
            Row(title, about, c => ColourTools.Simulate(c, kind));
        // With an empty palette, every row still appears with just its label, and this note
        // follows them.
        if (colours.Count == 0) _vision.Children.Add(T("That palette has no colours yet.", 12.5, Faint));
    }
}
