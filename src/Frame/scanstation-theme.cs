using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;

namespace ScanStation.Frame;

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
