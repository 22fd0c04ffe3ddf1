/*
 * Exercises Db as the pages and the tray use it. Each test instance gets a fresh temporary folder,
 * and the tests cover history trimming, settings persistence and the fallback to defaults, palette
 * and colour ordering with deletion, and the JSON export of all palettes reading back. Dispose
 * clears the Sqlite connection pools before deleting the folder, since a pooled connection can
 * keep the file open.
 */
using Microsoft.Data.Sqlite;
using Swatch.Core;

namespace Swatch.Tests;

/// <summary>The database as the pages and the tray use it, on a file in a folder of its own.</summary>
public sealed class DbTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("swatch-db-").FullName;
    /// <summary>
    /// Every Db in a test opens this one path, so disposing one and opening another tests what was
    /// persisted.
    /// </summary>
    private string File => Path.Combine(_dir, "swatch.db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void HistoryKeepsTheNewest200NewestFirstUntilCleared()
    {
        using var db = new Db(File);
        // The red channel numbers each entry from 0 to HistoryLimit + 4. Once trimmed, the five
        // oldest (0 to 4) are gone, so the list runs from the newest down to 5.
        for (int i = 0; i < Db.HistoryLimit + 5; i++) db.AddHistory(new Rgb((byte)i, 0, 0));

        var all = db.History();
        Assert.Equal(Db.HistoryLimit, all.Count);
        Assert.Equal(new Rgb(Db.HistoryLimit + 4, 0, 0), all[0]);
        Assert.Equal(new Rgb(5, 0, 0), all[^1]);
        // A count argument takes only that many of the newest entries.
        Assert.Equal([new Rgb(Db.HistoryLimit + 4, 0, 0)], db.History(1));

        db.ClearHistory();
        Assert.Empty(db.History());
    }

    [Fact]
    public void SettingsSurviveANewDbAndACorruptRowGivesTheDefaults()
    {
        // The using block disposes the first Db, so the next one reads only what was saved to the
        // file.
        using (var db = new Db(File))
        {
            db.Settings.CopyFormat = "hsl";
            db.Settings.PickKey.Key = 80;
            db.SaveSettings();
        }
        using (var again = new Db(File))
        {
            Assert.Equal("hsl", again.Settings.CopyFormat);
            Assert.Equal(80, again.Settings.PickKey.Key);
        }

        // A plain connection overwrites the stored settings JSON with text that cannot be parsed.
        // The next Db must then fall back to the defaults, "hex" and 67.
        using (var raw = new SqliteConnection("Data Source=" + File))
        {
            raw.Open();
            using var cmd = raw.CreateCommand();
            cmd.CommandText = "UPDATE settings SET value = $value WHERE key = 'settings'";
            cmd.Parameters.AddWithValue("$value", "{ not json");
            cmd.ExecuteNonQuery();
        }
        using var broken = new Db(File);
        Assert.Equal("hex", broken.Settings.CopyFormat);
        Assert.Equal(67, broken.Settings.PickKey.Key);
    }

    [Fact]
    public void PalettesAndTheirColoursAreKeptInOrderAndGoTogether()
    {
        using var db = new Db(File);
        // A name containing a tab is stored; UpdatePalette then replaces both the name and the
        // project.
        long web = db.AddPalette("Brand\tcolours", "Web");
        long other = db.AddPalette("Other");
        long a = db.AddColour(web, new Rgb(1, 2, 3), "a");
        long b = db.AddColour(web, new Rgb(4, 5, 6), "b", "note");
        long c = db.AddColour(web, new Rgb(7, 8, 9), "c");
        db.AddColour(other, new Rgb(9, 9, 9));

        db.UpdatePalette(web, "Brand", "Site");
        var palette = db.PaletteById(web)!;
        Assert.Equal(("Brand", "Site"), (palette.Name, palette.Project));

        // Moving to index 0 puts c first; an index of 99, past the end, puts it last.
        db.MoveColour(c, 0);
        Assert.Equal([c, a, b], db.Colours(web).Select(x => x.Id));
        db.MoveColour(c, 99);
        Assert.Equal([a, b, c], db.Colours(web).Select(x => x.Id));

        db.DeleteColour(b);
        Assert.Equal([a, c], db.Colours(web).Select(x => x.Id));

        // Deleting a palette removes its colours and leaves the other palette alone. Doc on the
        // deleted id throws ArgumentException.
        db.DeletePalette(web);
        Assert.Null(db.PaletteById(web));
        Assert.Empty(db.Colours(web));
        Assert.Single(db.Colours(other));
        Assert.Throws<ArgumentException>(() => db.Doc(web));
    }

    [Fact]
    public void ExportAllWritesEveryPaletteAsOneJsonFileThatReadsBack()
    {
        using var db = new Db(File);
        long first = db.AddPalette("Brand", "Web");
        db.AddColour(first, new Rgb(0xFF, 0x94, 0x57), "Orange", "the logo's");
        db.AddColour(first, new Rgb(0x17, 0x22, 0x2B), "Ink");
        long second = db.AddPalette("Greys");
        db.AddColour(second, new Rgb(0x80, 0x80, 0x80));

        // As MainWindow.ExportAll joins it.
        var docs = db.Palettes().Select(p => db.Doc(p.Id)).ToList();
        var back = Exchange.Read(Exchange.Write(docs, "json"), ".json");

        Assert.Equal(2, back.Count);
        // Zip pairs the palettes by position, so this also checks that their order survives the
        // round trip.
        Assert.All(docs.Zip(back), pair => Assert.True(pair.First.Same(pair.Second)));
    }
}
