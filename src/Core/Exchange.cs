/*
 * Converts palettes to and from five text formats and draws a palette as a PNG poster. Write emits
 * JSON as one document for all palettes, and every other format palette by palette, with
 * identifiers taken from VariableNames. Read normalises line endings and asks Sniff for a format:
 * the extension decides first, then the content. It then hands the text to ReadJson or ReadLines
 * and throws when no palette holds a colour. CSS and SCSS output carries the palette name,
 * project, swatch names and notes as JSON-quoted strings inside comments, so ReadLines can recover
 * what the variable names lose. WritePng lays swatches out in a four-column grid and renders it at
 * twice the layout size.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace Swatch.Core;

/// <summary>
/// Palette export/import: CSS custom properties, SCSS variables, JSON, a plain
/// text list or a GIMP palette, plus a PNG poster. Text that matches no other
/// format is read as a list of lines, each starting with a colour.
/// </summary>
public static class Exchange
{
    private const string JsonString = "\"(?:[^\"\\\\]|\\\\.)*\"";

    /// <summary>Text formats by id, label and file extension.</summary>
    public static readonly (string Id, string Label, string Extension)[] TextFormats =
    [
        ("css", "CSS variables", "css"),
        ("scss", "SCSS variables", "scss"),
        ("json", "JSON", "json"),
        ("txt", "Plain text list", "txt"),
        ("gpl", "GIMP palette", "gpl"),
    ];

    /// <summary>
    /// UnsafeRelaxedJsonEscaping leaves characters such as "é" or "&lt;" unescaped, so names stay
    /// readable in exported JSON and inside Quote's comment strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    private static string Quote(string s) =>
        JsonSerializer.Serialize(s, Json).Replace("*/", "*\\/");

    /// <summary>
    /// Parses one JSON string literal as captured by CssHead or CssLine. A literal null gives "",
    /// and an escape JSON does not allow throws JsonException.
    /// </summary>
    private static string Unquote(string s) => JsonSerializer.Deserialize<string>(s) ?? "";

    /// <summary>
    /// One collision-free variable name per swatch. Diacritics are folded away
    /// ("Mauve" stays "mauve", "Café au Lait" becomes "cafe-au-lait") so the
    /// same palette keeps the same variables across exports.
    /// </summary>
    public static List<string> VariableNames(PaletteDoc doc)
    {
        // Tracks names across the whole palette; a name is only unique within one call, so two
        // palettes exported together can reuse a name.
        HashSet<string> used = new();
        List<string> names = [];
        for (int i = 0; i < doc.Colours.Count; i++)
        {
            StringBuilder folded = new();
            // FormKD splits accented letters into a base letter plus combining marks, so "é"
            // becomes "e" followed by U+0301; compatibility forms such as the "ﬁ" ligature also
            // become plain "fi".
            foreach (char c in doc.Colours[i].Name
                         .Normalize(NormalizationForm.FormKD).ToLowerInvariant())
            {
                if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
                {
                    folded.Append(c);
                }
                else if (folded.Length > 0 && folded[^1] != '-'
                    && char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    folded.Append('-');
                }
            }
            // Trim removes the one trailing dash a name such as "Blue!" would leave behind.
            string raw = folded.ToString().Trim('-');
            if (raw == "")
            {
                // An empty result takes the 1-based position, so an unnamed third swatch becomes
                // "colour-3".
                raw = $"colour-{i + 1}";
            }
            if (raw[0] is >= '0' and <= '9')
            {
                // A leading digit gets a "c-" prefix: "50 Grey" becomes "c-50-grey", so no name
                // starts with a digit.
                raw = "c-" + raw;
            }
            string name = raw;
            // HashSet.Add returns false for a taken name, so suffixes count up from 2. For
            // swatches named "Red-2", "Red" and "Red", the third tries "red" and "red-2" before
            // taking "red-3".
            for (int n = 2; !used.Add(name); n++)
            {
                name = $"{raw}-{n}";
            }
            names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// Wraps a single palette so every format goes through one code path.
    /// </summary>
    public static string Write(PaletteDoc doc, string format) =>
        Write(new[] { doc }, format);

    /// <summary>
    /// Renders palettes as named CSS custom properties, SCSS variables, a JSON
    /// document, a GIMP palette (.gpl), or a plain text list.
    /// </summary>
    public static string Write(IReadOnlyList<PaletteDoc> docs, string format)
    {
        if (format == "json")
        {
            // One document holds all palettes under "palettes" with a version number; ReadJson
            // recognises exactly this shape in its first branch.
            var data = new
            {
                version = 1,
                palettes = docs.Select(d => new
                {
                    name = d.Name,
                    project = d.Project,
                    colours = d.Colours.Select(c => new
                    {
                        hex = c.Colour.Hex(true, true),
                        name = c.Name,
                        note = c.Note,
                    }),
                }),
            };
            return JsonSerializer.Serialize(data, Json) + "\n";
        }

        StringBuilder sb = new();
        foreach (PaletteDoc doc in docs)
        {
            // A blank line separates palettes. ReadLines skips blank lines and finds each new
            // palette from its header line instead.
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }
            // The names line up with doc.Colours by index, so variables[i] always belongs to
            // Colours[i].
            List<string> variables = VariableNames(doc);
            switch (format)
            {
                case "css":
                    // The header comment matches CssHead, which is how ReadLines starts a new
                    // palette with its exact name and project.
                    sb.Append($"/* Swatch palette: {Quote(doc.Name)}" +
                              $" project: {Quote(doc.Project)} */\n:root {{\n");
                    for (int i = 0; i < doc.Colours.Count; i++)
                    {
                        // The trailing comment holds the real name and note in quotes for
                        // CssLine's third and fourth groups; on import the variable name is used
                        // only when those quotes are missing.
                        sb.Append($"  --{variables[i]}: {doc.Colours[i].Colour.Hex(true, true)}; /* " +
                                  $"{Quote(doc.Colours[i].Name)} {Quote(doc.Colours[i].Note)} */\n");
                    }
                    sb.Append("}\n");
                    break;
                case "scss":
                    // The same layout as CSS, using line comments, which CssHead and CssLine also
                    // accept.
                    sb.Append($"// Swatch palette: {Quote(doc.Name)}" +
                              $" project: {Quote(doc.Project)}\n");
                    for (int i = 0; i < doc.Colours.Count; i++)
                    {
                        sb.Append($"${variables[i]}: {doc.Colours[i].Colour.Hex(true, true)}; // " +
                                  $"{Quote(doc.Colours[i].Name)} {Quote(doc.Colours[i].Note)}\n");
                    }
                    break;
                case "gpl":
                    // Name and project are written unquoted here. "Columns: 0" is skipped on
                    // import.
                    sb.Append($"GIMP Palette\nName: {doc.Name}" +
                              $"\nColumns: 0\n# Project: {doc.Project}\n");
                    foreach (PaletteColour colour in doc.Colours)
                    {
                        // A note goes on its own comment line above its colour; ReadLines holds it
                        // and attaches it to the next colour line only.
                        if (colour.Note != "")
                        {
                            sb.Append($"# Note: {colour.Note}\n");
                        }
                        // Channels are right-aligned to width three, then a tab and the name;
                        // ReadLines' GPL pattern accepts any whitespace between the numbers.
                        sb.Append(
                            $"{colour.Colour.R,3} {colour.Colour.G,3} {colour.Colour.B,3}" +
                            $"\t{colour.Name}\n");
                    }
                    break;
                default:
                    // These two header lines are the ones ReadLines' plain-text branch looks for;
                    // they must start in the first column.
                    sb.Append($"# Swatch palette: {doc.Name}\n# Project: {doc.Project}\n");
                    foreach (PaletteColour colour in doc.Colours)
                    {
                        // TrimEnd drops empty trailing fields: a swatch with no name or note is
                        // written as a bare hex, which ReadLines reads as a whole-line colour. An
                        // empty name before a note still keeps both tabs.
                        sb.Append((colour.Colour.Hex(true, true) + "\t" + colour.Name + "\t" +
                                   colour.Note).TrimEnd('\t') + "\n");
                    }
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Captures the quoted name and an optional quoted project; the pattern allows backslash
    /// escapes, so a quote inside a name does not end the match. It is not anchored, so the comment
    /// opener in front does not matter.
    /// </summary>
    private static readonly Regex CssHead = new(
        @"Swatch palette:\s*(""(?:[^""\\]|\\.)*"")" +
        @"(?:\s*project:\s*(""(?:[^""\\]|\\.)*""))?",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 is the identifier after "--" or "$", group 2 is the value up to the first semicolon,
    /// and groups 3 and 4 are the quoted name and note from the trailing comment.
    /// </summary>
    private static readonly Regex CssLine = new(
        @"^\s*(?:--|\$)([\w-]+)\s*:\s*([^;]+);" +
        @"\s*(?:(?:/\*|//)\s*(""(?:[^""\\]|\\.)*"")\s*(""(?:[^""\\]|\\.)*"")?)?",
        RegexOptions.CultureInvariant);

    /// <summary>Guesses the format of palette text. Unknown text reads as a line list.</summary>
    public static string Sniff(string text, string? extension = null)
    {
        // A known extension always wins, case-insensitively and with or without the dot: ".GPL"
        // gives "gpl". Any other extension falls through to content checks.
        string ext = (extension ?? "").TrimStart('.').ToLowerInvariant();
        if (TextFormats.Any(f => f.Extension == ext))
        {
            return ext;
        }
        // The BOM and leading whitespace are stripped only for the prefix checks below.
        string trimmed = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (trimmed.StartsWith("GIMP Palette", StringComparison.OrdinalIgnoreCase))
        {
            return "gpl";
        }
        // Any text starting with "{" or "[" is treated as JSON, so malformed JSON reaches
        // JsonDocument.Parse and throws from there.
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            return "json";
        }
        // SCSS is tested first, and its "$name:" must begin a line. The CSS test matches "--name:"
        // anywhere, which would also hit an SCSS file that mentions a custom property.
        if (Regex.IsMatch(text, @"^\s*\$[\w-]+\s*:", RegexOptions.Multiline))
        {
            return "scss";
        }
        return Regex.IsMatch(text, @"--[\w-]+\s*:") ? "css" : "txt";
    }

    /// <summary>
    /// Palettes from a text blob; throws a <see cref="FormatException"/> when
    /// no colours are found.
    /// </summary>
    public static List<PaletteDoc> Read(string text, string? extension = null,
                                         string fallbackName = "Imported palette")
    {
        // After this, ReadLines only has to split on "\n". The BOM is removed here too because
        // Sniff trimmed only its own copy.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF');
        string format = Sniff(text, extension);
        List<PaletteDoc> docs = format == "json"
            ? ReadJson(text, fallbackName)
            : ReadLines(text, format, fallbackName);
        // All returns true for an empty list, so text that yields no palettes at all also throws.
        if (docs.All(d => d.Colours.Count == 0))
        {
            throw new FormatException("No colours were found in that file.");
        }
        return docs;
    }

    /// <summary>
    /// Trailing commas and comments are tolerated. Three shapes are accepted: Write's {"palettes":
    /// [...]}, a single object with "colours" or "colors", or anything else handed straight to
    /// Colours.
    /// </summary>
    private static List<PaletteDoc> ReadJson(string text, string fallbackName)
    {
        using JsonDocument parsed = JsonDocument.Parse(
            text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        List<PaletteDoc> docs = [];
        JsonElement root = parsed.RootElement;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("palettes", out JsonElement palettes) &&
            palettes.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement palette in palettes.EnumerateArray())
            {
                // In this shape names come only from each entry; fallbackName is not used even
                // when "name" is missing.
                docs.Add(new PaletteDoc(
                    Db.Clean(Str(palette, "name")), Db.Clean(Str(palette, "project")),
                    palette.TryGetProperty("colours", out JsonElement colours)
                        || palette.TryGetProperty("colors", out colours)
                        ? Colours(colours)
                        : new List<PaletteColour>()));
            }
        }
        else if (root.ValueKind == JsonValueKind.Object &&
                 (root.TryGetProperty("colours", out JsonElement single)
                     || root.TryGetProperty("colors", out single)))
        {
            string name = Str(root, "name");
            docs.Add(new PaletteDoc(
                name is { Length: > 0 } ? Db.Clean(name) : fallbackName,
                Db.Clean(Str(root, "project")), Colours(single)));
        }
        else
        {
            // For example, ["#ff0000", "#00ff00"] becomes one palette named fallbackName. A root
            // string or number yields no colours, so Read throws.
            docs.Add(new PaletteDoc(fallbackName, "", Colours(root)));
        }
        return docs;
    }

    /// <summary>
    /// A single pass over the lines keeps one current palette. Header lines start a new one, and
    /// colours that appear before any header go into a palette created on demand under
    /// fallbackName.
    /// </summary>
    private static List<PaletteDoc> ReadLines(string text, string format, string fallbackName)
    {
        List<PaletteDoc> docs = [];
        PaletteDoc? doc = null;
        string gplNote = "";

        // A palette is created only when a colour or header first needs one, so headerless text
        // still gets exactly one palette.
        PaletteDoc Current() => doc ?? (doc = NewDoc(fallbackName));
        PaletteDoc NewDoc(string name, string project = "")
        {
            PaletteDoc d = new(name, project, []);
            docs.Add(d);
            return d;
        }
        void Push(PaletteColour colour) => Current().Colours.Add(colour);
        void SetHeader(string? name, string? project)
        {
            PaletteDoc d = Current();
            // PaletteDoc is a record, so renaming makes a new instance with "with". The copy keeps
            // the same Colours list reference, so swatches already pushed stay attached.
            PaletteDoc renamed = d with { Name = name ?? d.Name, Project = project ?? d.Project };
            // The new instance replaces the old one at the same position in docs and also becomes
            // the current palette, keeping later Push calls pointed at the list being returned.
            docs[docs.IndexOf(d)] = renamed;
            doc = renamed;
        }

        foreach (string raw in text.Split('\n'))
        {
            // Only the end is trimmed, so plain-text header lines must start in the first column.
            string line = raw.TrimEnd();
            if (line.Trim() == "")
            {
                continue;
            }
            if (format is "css" or "scss")
            {
                Match head = CssHead.Match(line);
                if (head.Success)
                {
                    // Each header begins a separate palette, which is how a multi-palette export
                    // reads back as several palettes.
                    doc = NewDoc(Unquote(head.Groups[1].Value),
                        head.Groups[2].Success ? Unquote(head.Groups[2].Value) : "");
                    continue;
                }
                Match m = CssLine.Match(line);
                // Lines that do not match, or whose value Rgb.TryParse rejects (for example
                // "--gap: 4px;"), are ignored without error.
                if (m.Success && Rgb.TryParse(m.Groups[2].Value, out Rgb c))
                {
                    Push(new PaletteColour(c.Opaque,
                        m.Groups[3].Success ? Unquote(m.Groups[3].Value) : m.Groups[1].Value,
                        m.Groups[4].Success ? Unquote(m.Groups[4].Value) : ""));
                }
            }
            else if (format == "gpl")
            {
                string t = line.Trim();
                if (t.StartsWith("GIMP Palette", StringComparison.OrdinalIgnoreCase))
                {
                    // Every "GIMP Palette" line opens a new palette, so concatenated GPL output
                    // splits back into its palettes.
                    doc = NewDoc(fallbackName);
                }
                else if (t.StartsWith("Name:", StringComparison.OrdinalIgnoreCase))
                {
                    // "Name:" is five characters and matched case-insensitively. The "# Project:"
                    // and "# Note:" checks below are case-sensitive.
                    SetHeader(t[5..].Trim(), null);
                }
                else if (t.StartsWith("Columns:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                else if (t.StartsWith("# Project:"))
                {
                    SetHeader(null, t[10..].Trim());
                }
                else if (t.StartsWith("# Note:"))
                {
                    // A second note line before a colour replaces the first.
                    gplNote = t[7..].Trim();
                }
                else if (!t.StartsWith('#') && Regex.Match(line,
                             @"^\s*(\d{1,3})\s+(\d{1,3})\s+(\d{1,3})(?:\s(.*))?$")
                         is { Success: true } m
                         && int.Parse(m.Groups[1].Value) is { } rr and <= 255
                         && int.Parse(m.Groups[2].Value) is { } gg and <= 255
                         && int.Parse(m.Groups[3].Value) is { } bb and <= 255)
                {
                    Push(new PaletteColour(
                        new Rgb((byte)rr, (byte)gg, (byte)bb, 255),
                        m.Groups[4].Value.Trim(), gplNote));
                    // Cleared so the note applies only to the colour straight after it.
                    gplNote = "";
                }
            }
            else if (line.StartsWith("# Swatch palette:"))
            {
                doc = NewDoc(line["# Swatch palette:".Length..].Trim());
            }
            else if (line.StartsWith("# Project:"))
            {
                SetHeader(null, line["# Project:".Length..].Trim());
            }
            else
            {
                // Tab-separated form: the colour comes first, then the name and note; any further
                // fields are ignored. If the first field does not parse, the line is dropped
                // without trying the other forms.
                string[] fields = line.Split('\t');
                if (fields.Length > 1)
                {
                    if (Rgb.TryParse(fields[0], out Rgb c))
                    {
                        Push(new PaletteColour(c.Opaque, fields[1].Trim(),
                            fields.Length > 2 ? fields[2].Trim() : ""));
                    }
                }
                else if (Rgb.TryParse(line, out Rgb whole))
                {
                    Push(new PaletteColour(whole.Opaque, "", ""));
                }
                else if (Regex.Match(line, @"^\s*(#?[0-9a-fA-F]{3,8}|(?:rgba?|hsla?|hsva?|hsba?|cmyk)\s*\([^)]*\))[\s,;:-]+(.*)$")
                         is { Success: true } m
                         && Rgb.TryParse(m.Groups[1].Value, out Rgb c2))
                {
                    Push(new PaletteColour(c2.Opaque, m.Groups[2].Value.Trim(), ""));
                }
            }
        }
        return docs;
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing property or a property that is not a string.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement p)
            && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? ""
            : "";

    /// <summary>
    /// An array may mix plain colour strings and objects. An object uses the first non-empty of
    /// "hex", "value", "color" and "colour", and FirstOrDefault's null becomes "" when none is set.
    /// Entries that fail to parse are skipped.
    /// </summary>
    private static List<PaletteColour> Colours(JsonElement list)
    {
        List<PaletteColour> colours = [];
        if (list.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in list.EnumerateArray())
            {
                string spec = item.ValueKind == JsonValueKind.String
                    ? item.GetString() ?? ""
                    : new[] { "hex", "value", "color", "colour" }
                        .Select(k => Str(item, k)).FirstOrDefault(v => v != "") ?? "";
                if (Rgb.TryParse(spec, out Rgb c))
                {
                    colours.Add(new PaletteColour(c.Opaque,
                        Db.Clean(Str(item, "name")), Db.Clean(Str(item, "note"))));
                }
            }
        }
        else if (list.ValueKind == JsonValueKind.Object)
        {
            // An object is read as a name-to-colour map: {"Sky": "#87ceeb"} gives one swatch named
            // Sky. Non-string values are skipped.
            foreach (JsonProperty pair in list.EnumerateObject())
            {
                if (pair.Value.ValueKind == JsonValueKind.String
                    && Rgb.TryParse(pair.Value.GetString(), out Rgb c))
                {
                    colours.Add(new PaletteColour(c.Opaque, Db.Clean(pair.Name), ""));
                }
            }
        }
        return colours;
    }

    /// <summary>
    /// Heads a poster with the palette's name and project over its swatches,
    /// each coloured block captioned with its name, hex, RGB and note, written
    /// as a PNG.
    /// </summary>
    public static void WritePng(PaletteDoc doc, string file)
    {
        // Each caption is a single line cut to the given width with an ellipsis, so long names
        // cannot spill into the next cell.
        FormattedText Text(string s, double size, Typeface face, Brush brush, double max) =>
            new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush, 1.0)
            {
                MaxTextWidth = max,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
        const int width = 1024;
        const int columns = 4;
        const int gap = 16;
        const int pad = 28;
        const int swatchH = 96;
        const int noteH = 72;
        // Ceiling division with a minimum of one row. For 9 colours, rows = (9 + 3) / 4 = 3, and
        // height = 28 + 50 + 28 + 3 × 168 + 2 × 16 + 28 = 670.
        int rows = Math.Max(1, (doc.Colours.Count + columns - 1) / columns);
        int height = pad + 50 + 28 + rows * (swatchH + noteH) + (rows - 1) * gap + pad;
        // (1024 − 56 − 48) / 4 = 230 units per swatch.
        const double swatchW = (width - 2 * pad - (columns - 1) * gap) / (double)columns;

        Typeface text = new("Segoe UI");
        Typeface bold = new(new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.SemiBold, FontStretches.Normal);
        SolidColorBrush ink = Frozen(Color.FromRgb(0x17, 0x22, 0x2b));
        SolidColorBrush muted = Frozen(Color.FromRgb(0x58, 0x6a, 0x76));
        Pen rule = new(Frozen(Color.FromRgb(0xd6, 0xdd, 0xe4)), 1);

        DrawingVisual visual = new();
        using (DrawingContext d = visual.RenderOpen())
        {
            d.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            // An unnamed palette gets the title "Palette".
            d.DrawText(Text(doc.Name == "" ? "Palette" : doc.Name, 26, bold, ink, width - 2 * pad),
                new Point(pad, 24));
            // For example, "Spring  ·  5 colours"; one swatch gives "1 colour", and an empty
            // project drops the prefix and separator.
            string subtitle = (doc.Project != "" ? doc.Project + "  ·  " : "")
                + $"{doc.Colours.Count} colour{(doc.Colours.Count == 1 ? "" : "s")}";
            d.DrawText(Text(subtitle, 13, text, muted, width - 2 * pad),
                new Point(pad, 62));

            for (int i = 0; i < doc.Colours.Count; i++)
            {
                PaletteColour colour = doc.Colours[i];
                // Column is i % 4 and row is i / 4. The 106-unit header offset matches the height
                // formula, so i = 5 lands at x = 28 + 258 = 286, y = 106 + 184 = 290.
                double x = pad + (i % columns) * (swatchW + gap);
                double y = pad + 50 + 28 + (i / columns) * (swatchH + noteH + gap);
                d.DrawRectangle(Frozen(colour.Colour.ToColor()), null,
                    new Rect(x, y, swatchW, swatchH));
                // The half-unit inset centres the 1-unit pen on whole pixels. The frame surrounds
                // both the swatch and its 72-unit caption area.
                d.DrawRectangle(null, rule,
                    new Rect(x + 0.5, y + 0.5, swatchW - 1, swatchH + noteH - 1));
                // An unnamed swatch shows its hex as the caption instead of leaving it blank.
                d.DrawText(Text(colour.Name == "" ? colour.Colour.Hex(true, true) : colour.Name,
                    14, bold, ink, swatchW - 20), new Point(x + 10, y + swatchH + 8));
                d.DrawText(Text($"{colour.Colour.Hex(true, true)}   rgb({colour.Colour.R}, " +
                                $"{colour.Colour.G}, {colour.Colour.B})",
                    12, text, muted, swatchW - 20), new Point(x + 10, y + swatchH + 30));
                if (colour.Note != "")
                {
                    d.DrawText(Text(colour.Note, 11.5, text, muted, swatchW - 20),
                        new Point(x + 10, y + swatchH + 49));
                }
            }
        }

        // At 192 DPI each 96-DPI layout unit covers two pixels, so the 1024 × 670 example renders
        // as a 2048 × 1340 image with sharper text.
        RenderTargetBitmap bitmap = new(
            width * 2, height * 2, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(file);
        // File.Create replaces any existing file at that path.
        encoder.Save(stream);
    }

    /// <summary>
    /// Freezing makes the brush unmodifiable, so WPF need not track changes to it while drawing.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        SolidColorBrush b = new(c);
        b.Freeze();
        return b;
    }
}
