/*
 * Stores app settings, a capped history of recorded colours, and palettes with ordered colours in
 * one SQLite database. Every statement is built by Cmd, which binds arguments by position as $0,
 * $1 and so on, and then runs through Run, Insert or Query, each of which holds the same lock
 * around the single shared connection. Palette, colour and history writes raise Changed once they
 * finish. Moving a colour and importing a PaletteDoc each change several rows inside one
 * transaction under that lock. Settings are read lazily and cached, and SaveSettings writes the
 * cached object back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Swatch.Core;

/// <summary>One colour in a palette, with its human-friendly name and the reference a client chose.</summary>
public sealed record PaletteColour(Rgb Colour, string Name, string Note);

/// <summary>
/// A palette detached from storage: a name, a project, and its colours.
/// Taking and reading share it, so they cannot drift apart.
/// </summary>
public sealed record PaletteDoc(string Name, string Project, List<PaletteColour> Colours)
{
    /// <summary>Field by field, order included — so reading back what we wrote means nothing changed.</summary>
    public bool Same(PaletteDoc o) => Name == o.Name && Project == o.Project
                                     && Colours.SequenceEqual(o.Colours);
}

/// <summary>
/// SQLite over plain ADO.NET. One connection, one lock. WAL so a reader never waits on the app writing.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// AddHistory trims the table to this many rows, and History uses it as the default row count.
    /// </summary>
    public const int HistoryLimit = 200;

    /// <summary>
    /// The pos columns order palettes and their colours. Colours cascade away with their palette
    /// only because foreign keys are switched on in the constructor. The index matches the filter
    /// and sort used by Colours.
    /// </summary>
    const string SCHEMA =
        "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);\n" +
        "CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, rgb INTEGER NOT NULL, ts INTEGER NOT NULL);\n" +
        "CREATE TABLE IF NOT EXISTS palettes (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, project TEXT NOT NULL DEFAULT '', pos INTEGER NOT NULL DEFAULT 0);\n" +
        "CREATE TABLE IF NOT EXISTS colours (id INTEGER PRIMARY KEY AUTOINCREMENT, palette_id INTEGER NOT NULL REFERENCES palettes(id) ON DELETE CASCADE,\n" +
        "    rgb INTEGER NOT NULL, name TEXT NOT NULL DEFAULT '', note TEXT NOT NULL DEFAULT '', pos INTEGER NOT NULL DEFAULT 0);\n" +
        "CREATE INDEX IF NOT EXISTS colours_palette ON colours(palette_id, pos);";

    readonly SqliteConnection _c;
    /// <summary>
    /// Guards every use of _c, so commands on the one shared connection never overlap.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Null until Settings is first read, and then the shared cached object.
    /// </summary>
    Settings? _settings;

    /// <summary>Raised after every write, so open views can refresh.</summary>
    public event Action? Changed;

    public Db(string? file = null)
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file ?? Paths.DbFile,
        }.ToString());
        _c.Open();
        Run("PRAGMA journal_mode=WAL");
        // SQLite enforces foreign keys per connection only when this is set. Without it, ON DELETE
        // CASCADE would not fire and DeletePalette would leave orphaned colours.
        Run("PRAGMA foreign_keys=ON");
        // Every statement uses IF NOT EXISTS, so running the schema on each open leaves existing
        // data untouched.
        Run(SCHEMA);
    }

    public void Dispose() => _c.Dispose();

    SqliteCommand Cmd(string sql, params object[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        // Arguments are bound by position: UpdatePalette passes (id, name, project), so $0 is the
        // id and $1 is the name.
        for (int i = 0; i < args.Length; i++) c.Parameters.AddWithValue("$" + i, args[i]);
        return c;
    }

    void Run(string sql, params object[] args)
    { lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); } }

    long Insert(string sql, params object[] args)
    { lock (_gate) { using var c = Cmd(sql + "; SELECT last_insert_rowid();", args); return (long)c.ExecuteScalar()!; } }

    List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object[] args)
    {
        // All rows are read into the list before the lock is released, so no reader stays open on
        // the shared connection.
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            var o = new List<T>();
            while (r.Read()) o.Add(read(r));
            return o;
        }
    }

    // ---- settings ---------------------------------------------------------------------------------

    /// <summary>Loaded once; every reader shares the same object.</summary>
    public Settings Settings
    {
        get
        {
            if (_settings is not null) return _settings;
            var rows = Query("SELECT value FROM settings WHERE key = 'settings'", r => r.GetString(0));
            // A missing row, malformed JSON or a stored "null" all leave _settings null, and the
            // next line then falls back to default Settings.
            try { _settings = rows.Count > 0 ? JsonSerializer.Deserialize<Settings>(rows[0]) : null; }
            catch (JsonException) { }
            return _settings ??= new Settings();
        }
    }

    /// <summary>
    /// This is an upsert on the single 'settings' key. Reading Settings here loads it first if it
    /// has not been read yet.
    /// </summary>
    public void SaveSettings() => Run(
        "INSERT INTO settings (key, value) VALUES ('settings', $0) " +
        "ON CONFLICT(key) DO UPDATE SET value = excluded.value", JsonSerializer.Serialize(Settings));

    // ---- history ----------------------------------------------------------------------------------

    /// <summary>Records a colour, then trims the history to its limit.</summary>
    public void AddHistory(Rgb c)
    {
        Run("INSERT INTO history (rgb, ts) VALUES ($0, $1)", c.Packed, Fmt.Now);
        // Keeps the newest HistoryLimit ids. With 201 rows, only the lowest id is deleted.
        Run($"DELETE FROM history WHERE id NOT IN (SELECT id FROM history ORDER BY id DESC LIMIT {HistoryLimit})");
        Changed?.Invoke();
    }

    /// <summary>
    /// Rows come newest first, ordered by id rather than by timestamp.
    /// </summary>
    public List<Rgb> History(int limit = HistoryLimit) => Query(
        "SELECT rgb FROM history ORDER BY id DESC LIMIT $0", r => Rgb.FromPacked(r.GetInt32(0)), limit);

    public void ClearHistory() { Run("DELETE FROM history"); Changed?.Invoke(); }

    // ---- palettes and their colours ---------------------------------------------------------------

    public static string Clean(string? text) =>
        string.Join(' ', (text ?? "").Split(new[] { '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Palettes are grouped by project regardless of letter case, then ordered by pos, with id
    /// breaking ties.
    /// </summary>
    public List<Palette> Palettes() => Query(
        "SELECT id, name, project, pos FROM palettes ORDER BY project COLLATE NOCASE, pos, id",
        r => new Palette(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(3)));

    /// <summary>
    /// Loads every palette and searches the list in memory.
    /// </summary>
    public Palette? PaletteById(long id) => Palettes().FirstOrDefault(p => p.Id == id);

    /// <summary>The new palette's id.</summary>
    public long AddPalette(string name, string project = "")
    {
        // The new pos is one more than the highest pos over all palettes, not per project. An
        // empty table yields 1.
        long id = Insert("INSERT INTO palettes (name, project, pos) VALUES ($0, $1, " +
                         "(SELECT COALESCE(MAX(pos), 0) + 1 FROM palettes))", Clean(name), Clean(project));
        Changed?.Invoke();
        return id;
    }

    public void UpdatePalette(long id, string name, string project)
    { Run("UPDATE palettes SET name = $1, project = $2 WHERE id = $0", id, Clean(name), Clean(project)); Changed?.Invoke(); }

    public void DeletePalette(long id) { Run("DELETE FROM palettes WHERE id = $0", id); Changed?.Invoke(); }

    public List<Swatched> Colours(long paletteId) => Query(
        "SELECT id, palette_id, rgb, name, note, pos FROM colours WHERE palette_id = $0 ORDER BY pos, id",
        r => new Swatched(r.GetInt64(0), r.GetInt64(1), Rgb.FromPacked(r.GetInt32(2)), r.GetString(3), r.GetString(4), r.GetInt32(5)),
        paletteId);

    /// <summary>The new colour's id.</summary>
    public long AddColour(long paletteId, Rgb c, string name = "", string note = "")
    {
        // Position is counted within this palette only, so the first colour of a palette gets pos
        // 1.
        long id = Insert("INSERT INTO colours (palette_id, rgb, name, note, pos) VALUES " +
                         "($0, $1, $2, $3, (SELECT COALESCE(MAX(pos), 0) + 1 FROM colours WHERE palette_id = $0))",
                         paletteId, c.Packed, Clean(name), Clean(note));
        Changed?.Invoke();
        return id;
    }

    public void UpdateColour(long id, Rgb c, string name, string note)
    { Run("UPDATE colours SET rgb = $1, name = $2, note = $3 WHERE id = $0", id, c.Packed, Clean(name), Clean(note)); Changed?.Invoke(); }

    public void DeleteColour(long id) { Run("DELETE FROM colours WHERE id = $0", id); Changed?.Invoke(); }

    /// <summary>Position is a plain column; every colour of the palette is renumbered.</summary>
    public void MoveColour(long id, int index)
    {
        // An unknown id returns without writing anything and without raising Changed.
        var p = Query("SELECT palette_id FROM colours WHERE id = $0", r => r.GetInt64(0), id);
        if (p.Count == 0) return;
        var ids = Colours(p[0]).Select(c => c.Id).ToList();
        ids.Remove(id);
        // The index is clamped against the list with the moved id already removed. With five
        // colours, an index of 10 becomes 4 and puts the colour last, and a negative index puts it
        // first.
        ids.Insert(Math.Clamp(index, 0, ids.Count), id);
        lock (_gate)
        {
            // Every colour is renumbered 1..n in a single transaction, so the palette never has
            // mixed old and new positions.
            using var t = _c.BeginTransaction();
            for (int i = 0; i < ids.Count; i++)
            { using var c = Cmd("UPDATE colours SET pos = $1 WHERE id = $0", ids[i], i + 1); c.Transaction = t; c.ExecuteNonQuery(); }
            t.Commit();
        }
        Changed?.Invoke();
    }

    /// <summary>New palette, named colours, one transaction — a half-imported file is worse than none.</summary>
    public long AddPalette(PaletteDoc doc)
    {
        long id;
        lock (_gate)
        {
            using var t = _c.BeginTransaction();
            // This is written inline rather than through Insert because the command has to be
            // attached to transaction t.
            using (var p = Cmd("INSERT INTO palettes (name, project, pos) VALUES ($0, $1, " +
                               "(SELECT COALESCE(MAX(pos), 0) + 1 FROM palettes)); SELECT last_insert_rowid();",
                               Clean(doc.Name), Clean(doc.Project)))
            { p.Transaction = t; id = (long)p.ExecuteScalar()!; }
            // Positions follow the list order from 1, so Doc returns colours in the same order.
            // Clean still rewrites names or notes containing tabs or line breaks, and Same against
            // the input is then false.
            for (int i = 0; i < doc.Colours.Count; i++)
            {
                var c = doc.Colours[i];
                using var k = Cmd("INSERT INTO colours (palette_id, rgb, name, note, pos) VALUES ($0, $1, $2, $3, $4)",
                                  id, c.Colour.Packed, Clean(c.Name), Clean(c.Note), i + 1);
                k.Transaction = t; k.ExecuteNonQuery();
            }
            // If any insert throws, t is disposed without a commit and the whole import rolls
            // back.
            t.Commit();
        }
        Changed?.Invoke();
        return id;
    }

    /// <summary>Everything the palette is, detached from storage.</summary>
    public PaletteDoc Doc(long paletteId)
    {
        // A deleted or unknown id throws instead of returning an empty document.
        var p = PaletteById(paletteId) ?? throw new ArgumentException("That palette no longer exists.");
        // Colours come in pos order. Their ids and positions are dropped, so the result can be
        // passed back to AddPalette.
        return new PaletteDoc(p.Name, p.Project, Colours(paletteId).Select(c => new PaletteColour(c.Colour, c.Name, c.Note)).ToList());
    }
}
