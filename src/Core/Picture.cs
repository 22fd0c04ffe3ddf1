namespace Swatch.Core;

using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using static Swatch.Core.Native;

/// <summary>A still picture, top-down BGRA rows.</summary>
public sealed class Picture
{
    private BitmapSource? _bitmap;

    public Picture(byte[] bgra, int width, int height)
    {
        Bgra = bgra;
        Width = width;
        Height = height;
    }

    public byte[] Bgra { get; }
    public int Width { get; }
    public int Height { get; }

    public bool Has(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    public Rgb At(int x, int y)
    {
        // Each pixel is four bytes in rows of Width pixels, so (10, 2) on a 100-wide picture
        // starts at byte (2 × 100 + 10) × 4 = 840.
        var i = (y * Width + x) * 4;
        return new Rgb(Bgra[i + 2], Bgra[i + 1], Bgra[i], 255);
    }

    /// <summary>
    /// The average colour under a square of the given size centred on the spot, clipped to the
    /// picture and rounded to nearest. Across a crisp edge that gives a blend that may not be on the screen.
    /// </summary>
    public Rgb Average(int x, int y, int size)
    {
        if (size <= 1)
        {
            return At(x, y);
        }
        // An even size covers one more pixel than asked, since size 4 gives radius 2 and a 5 × 5
        // square.
        var radius = size / 2;
        long r = 0, g = 0, b = 0, n = 0;
        // The square is clipped to the picture, so near a corner fewer pixels are counted and n
        // may be small but is never zero for a spot inside the picture.
        for (var yy = Math.Max(0, y - radius); yy <= Math.Min(Height - 1, y + radius); yy++)
        {
            for (var xx = Math.Max(0, x - radius); xx <= Math.Min(Width - 1, x + radius); xx++)
            {
                var i = (yy * Width + xx) * 4;
                b += Bgra[i]; g += Bgra[i + 1]; r += Bgra[i + 2]; n++;
            }
        }
        // Adding n before dividing by 2n rounds half up, as in 7 over 2 pixels giving (14 + 2) / 4
        // = 4 rather than 3.
        return n == 0 ? default : new Rgb((byte)((r * 2 + n) / (2 * n)), (byte)((g * 2 + n) / (2 * n)), (byte)((b * 2 + n) / (2 * n)), 255);
    }

    public void SavePng(string file)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(ToBitmap()));
        using var stream = File.Create(file);
        encoder.Save(stream);
    }


    public BitmapSource ToBitmap()
    {
        // The bitmap is built once and frozen, so later calls share it and it can be used from
        // other threads.
        if (_bitmap is not null)
        {
            return _bitmap;
        }
        var bitmap = BitmapSource.Create(Width, Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, Bgra, Width * 4);
        bitmap.Freeze();
        return _bitmap = bitmap;
    }

    public static Picture From(BitmapSource source)
    {
        if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
        {
            // Anything not already Bgra32 is converted, so Bgra always holds four bytes per pixel
            // in that order.
            source = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        }
        var bytes = new byte[source.PixelWidth * 4 * source.PixelHeight];
        source.CopyPixels(bytes, source.PixelWidth * 4, 0);
        return new Picture(bytes, source.PixelWidth, source.PixelHeight);
    }

    /// <summary>Reads a PNG or BMP back, which is how a saved picture gets picked from.</summary>
    public static Picture Load(string file)
    {
        using var stream = File.OpenRead(file);
        // OnLoad reads everything before the stream is disposed, and ignoring the embedded profile
        // keeps the stored values as they were saved.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        return From(decoder.Frames[0]);
    }

    public Picture Crop(int x, int y, int w, int h)
    {
        var bytes = new byte[w * 4 * h];
        for (var row = 0; row < h; row++)
        {
            // Each row is copied whole from the source stride into the narrower crop, so the
            // rectangle must lie inside the picture.
            Buffer.BlockCopy(Bgra, ((y + row) * Width + x) * 4, bytes, row * w * 4, w * 4);
        }
        return new Picture(bytes, w, h);
    }

}

/// <summary>Takes pictures of the screen.</summary>
public static class Pix
{
    /// <summary>
    /// Copies part of the screen into memory as a top-down 32-bit DIB. A failed copy names
    /// itself rather than handing back black.
    /// </summary>
    public static Picture Grab(PixelRect r)
    {
        if (r.IsEmpty)
        {
            throw new ArgumentException("Nothing to capture: the rectangle is empty.");
        }

        var info = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = r.Width,
            biHeight = -r.Height,
            biPlanes = 1,
            biBitCount = 32,
        };
        var screen = GetDC(0);
        var mem = CreateCompatibleDC(screen);
        // The DIB comes from the screen DC so it has the screen's format, while the memory DC only
        // holds it for the copy.
        var bitsHandle = CreateDIBSection(screen, ref info, 0, out var bits, 0, 0);
        if (bitsHandle == 0)
        {
            DeleteDC(mem);
            ReleaseDC(0, screen);
            throw new InvalidOperationException("Windows could not make a bitmap of that size.");
        }
        // The old object is kept so it can be put back before the DIB and DC are deleted.
        var previous = SelectObject(mem, bitsHandle);
        try
        {
            // CAPTUREBLT also takes layered windows, which a plain SRCCOPY leaves out.
            if (!BitBlt(mem, 0, 0, r.Width, r.Height, screen, r.X, r.Y, 0x40CC0020 /* CAPTUREBLT | SRCCOPY */))
            {
                throw new InvalidOperationException("Windows refused to copy the screen (it may be locked or showing a protected window).");
            }
            // GDI may batch the copy, so it is flushed before the DIB's memory is read.
            GdiFlush();
            var bytes = new byte[r.Width * 4 * r.Height];
            Marshal.Copy(bits, bytes, 0, bytes.Length);
            for (var i = 3; i < bytes.Length; i += 4)
            {
                bytes[i] = 255; // the DIB's X byte is padding, opaque is right
            }
            return new Picture(bytes, r.Width, r.Height);
        }
        finally
        {
            // Cleanup runs in reverse order of creation, deselecting before deleting the bitmap it
            // still holds.
            SelectObject(mem, previous);
            DeleteObject(bitsHandle);
            DeleteDC(mem);
            ReleaseDC(0, screen);
        }
    }
}

/// <summary>
/// What the screens showed at one moment. Every read made from it describes that same moment.
/// </summary>
public sealed class Frame
{
    public static Frame Freeze()
    {
        var monitors = Screens.All();
        // Screens are read once and the picture is taken of that same rectangle, so a screen
        // attached between the two is not in this frame.
        var bounds = Screens.Virtual(monitors);
        return new Frame
        {
            Monitors = monitors,
            Bounds = bounds,
            Image = Pix.Grab(bounds),
        };
    }

    public required List<Display> Monitors { get; init; }
    public required PixelRect Bounds { get; init; }
    public required Picture Image { get; init; }

    public Display MonitorAt(int x, int y) => Screens.At(Monitors, x, y);

    /// <summary>
    /// Screen coordinates are shifted by the virtual desktop's origin, which can be negative, and
    /// clamped so a point off every screen reads the nearest edge.
    /// </summary>
    public Rgb ColourAt(int x, int y, int sample = 1) =>
        Image.Average(Math.Clamp(x - Bounds.X, 0, Bounds.Width - 1), Math.Clamp(y - Bounds.Y, 0, Bounds.Height - 1), sample);
}

/// <summary>What the display itself is doing to colours on their way to the screen.</summary>
/// <param name="NightLight">Whether the evening tint is on, or null where we cannot say.</param>
/// <param name="Hdr">Whether any screen is drawing in HDR.</param>
/// <param name="HdrDisplays">Which ones.</param>
/// <param name="GammaRampChanged">
/// Whether any screen's gamma ramp differs from the straight one.
/// </param>
public sealed record DisplayState(bool? NightLight, bool Hdr, List<string> HdrDisplays, List<(string Monitor, string Profile)> Profiles, bool GammaRampChanged)
{
    public static DisplayState Read()
    {
        bool? night = null;
        try
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current\default$windows.data.bluelightreduction.bluelightreductionstate\windows.data.bluelightreduction.bluelightreductionstate";
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
            if (k?.GetValue("Data") is byte[] b && b.Length > 24)
            {
                // Any value other than the two recognised ones leaves night light as null rather
                // than guessing.
                night = b[18] == 0x15 ? true : b[18] == 0x13 ? false : null;
            }
        }
        catch { }

        var advanced = AdvancedColour();
        var profiles = new List<(string, string)>();
        var changed = false;
        foreach (var m in Screens.All())
        {
            var dc = CreateDC(null, m.Device, null, 0);
            if (dc == 0)
            {
                continue;
            }
            try
            {
                int size = 0;
                // The first call with no buffer only reports the length needed.
                GetICMProfile(dc, ref size, null);
                if (size > 0)
                {
                    // The extra character leaves room for the terminating null.
                    var sb = new System.Text.StringBuilder(size + 1);
                    if (GetICMProfile(dc, ref size, sb))
                    {
                        profiles.Add((m.Device, Path.GetFileName(sb.ToString())));
                    }
                }
                // The ramp holds 256 entries each for red, green and blue, one channel after
                // another.
                var ramp = new ushort[256 * 3];
                if (GetDeviceGammaRamp(dc, ramp))
                {
                    // The search stops at the first changed entry, since one is enough to set the
                    // flag for all screens.
                    for (var i = 0; i < 256 && !changed; i++)
                    {
                        for (var c = 0; c < 3; c++)
                        {
                            // about two 8-bit steps of tolerance, more than hardware rounding
                            if (Math.Abs(ramp[c * 256 + i] - i * 0x101) > 0x200)
                            {
                                changed = true;
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                DeleteDC(dc);
            }
        }

        return new DisplayState(
            night,
            advanced.Values.Any(v => v.InUse),
            advanced.Where(v => v.Value.InUse).Select(v => v.Key).ToList(),
            profiles,
            changed);
    }

    /// <summary>The profiles screens are assigned, excluding the standard one Windows ships everywhere.</summary>
    public List<(string Monitor, string Profile)> CustomProfiles => Profiles
        .Where(p => !p.Profile.Equals("sRGB Color Space Profile.icm", StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>What to add to the report, in plain words, where any of it is in play.</summary>
    public List<string> Warnings()
    {
        var warnings = new List<string>();
        if (Hdr)
        {
            warnings.Add("HDR is on: picked values may be slightly off");
        }
        if (CustomProfiles.Count > 0)
        {
            warnings.Add("Colour profile in use: colour-managed apps draw adjusted values");
        }
        return warnings;
    }
}
