using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;

namespace ScanStation.Frame;

/// <summary>One theme colour, as the page writes it ("#RRGGBB"). Each consumer takes its own form of
/// the same value, so WPF, the DWM title bar and the engine agree on it.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>Null for anything but "#RRGGBB": a half-read colour is no colour.</summary>
    public static Rgb? From(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out string? s) && s.Length == 7 && s[0] == '#'
        && uint.TryParse(s.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var n)
            ? new Rgb((byte)(n >> 16), (byte)(n >> 8), (byte)n)
            : null;

    public JsonNode ToJson() => JsonValue.Create($"#{R:X2}{G:X2}{B:X2}");

    /// <summary>WCAG relative luminance, 0 (black) to 1 (white).</summary>
    public double Luminance => 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);

    static double Linear(byte channel)
    {
        double c = channel / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>The Win32 COLORREF (0x00BBGGRR) that DwmSetWindowAttribute takes.</summary>
    public int ColorRef => R | G << 8 | B << 16;

    public System.Windows.Media.Color Media => System.Windows.Media.Color.FromRgb(R, G, B);

    /// <summary>For WebView2's DefaultBackgroundColor.</summary>
    public System.Drawing.Color Drawing => System.Drawing.Color.FromArgb(R, G, B);
}

/// <summary>The console's look, read from one theme file. <see cref="Default"/> is used until a
/// theme file exists. WPF brushes and the web chrome re-skin from the same record, so they cannot
/// drift apart.</summary>
public sealed record StationTheme(Rgb Bar, Rgb Page, Rgb Ink, Rgb Accent, Rgb AccentInk)
{
    public static readonly StationTheme Default = new(
        Bar: new Rgb(0x18, 0x1E, 0x27),
        Page: new Rgb(0x0A, 0x0C, 0x11),
        Ink: new Rgb(0xED, 0xF1, 0xF7),
        Accent: new Rgb(0xC9, 0xFF, 0x3D),
        AccentInk: new Rgb(0x0C, 0x12, 0x04));

    /// <summary>The page colour decides how the chrome around it must read. The record's one
    /// derived value, so nobody re-derives it in three places and disagrees.</summary>
    public bool Dark => Page.Luminance < 0.4;

    public static StationTheme? From(JsonNode? theme)
    {
        if (theme is not JsonObject t) return null;
        if (Rgb.From(t["bar"]) is not { } bar
            || Rgb.From(t["page"]) is not { } page
            || Rgb.From(t["ink"]) is not { } ink) return null;
        return new StationTheme(
            Bar: bar,
            Page: page,
            Ink: ink,
            Accent: Rgb.From(t["accent"]) ?? Default.Accent,
            AccentInk: Rgb.From(t["accentInk"]) ?? Default.AccentInk);
    }

    public JsonObject ToJson() => new()
    {
        ["bar"] = Bar.ToJson(),
        ["page"] = Page.ToJson(),
        ["ink"] = Ink.ToJson(),
        ["accent"] = Accent.ToJson(),
        ["accentInk"] = AccentInk.ToJson(),
    };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuavoVan", "ScanStation", "theme.json");

    /// <summary>An unreadable or missing theme is <b>not a blocker</b>: the station falls back to
    /// <see cref="Default"/> and keeps scanning.</summary>
    public static StationTheme Load(string path)
    {
        try { return From(JsonNode.Parse(File.ReadAllText(path))) ?? Default; }
        catch { return Default; }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, ToJson().ToJsonString());
        }
        catch { }
    }
}

/// <summary>Title-bar repaint through the DWM window attributes.</summary>
public static class TitleBar
{
    const int UseImmersiveDarkMode = 20, CaptionColor = 35, TextColor = 36;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void Apply(Window window, StationTheme theme)
    {
        var h = new WindowInteropHelper(window).Handle;
        if (h == nint.Zero) return;
        Set(h, UseImmersiveDarkMode, theme.Dark ? 1 : 0);
        Set(h, CaptionColor, theme.Bar.ColorRef);
        Set(h, TextColor, theme.Ink.ColorRef);
    }

    static void Set(nint hwnd, int attribute, int value)
    {
        try { DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int)); }
        catch { /* an OS without DWM attributes keeps its own chrome */ }
    }
}
