/*
 * Switches the application's WPF resources between two fixed colour palettes and matches native
 * window title bars to the chosen mode. Apply stores the mode in a shared flag, writes a new
 * SolidColorBrush for each palette key plus a glow Color, then styles the caption of each open
 * window through the DWM API. Windows whose handles appear later call the one-argument
 * ApplySystemTitleBar, which reads the flag, so they follow the last mode applied.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;
using Serilog;

using System.Windows;
using System.Windows.Interop;

namespace Evvanex.App.Theming;

/// <summary>Swaps WPF application resources between dark and light palettes.</summary>
internal static class AppTheme
{
    /// <summary>
    /// Holds a Color, not a brush, unlike the palette keys.
    /// </summary>
    private const string GlowColorKey = "BtBrandGlowColor";

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const uint DWMWA_COLOR_DEFAULT = 0xFFFFFFFE;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref uint attrValue, int attrSize);

    /// <summary>
    /// Starts as dark, so ApplySystemTitleBar(window) gives dark captions before Apply has ever
    /// run.
    /// </summary>
    private static volatile bool s_isDark = true;

    public static bool IsDark => s_isDark;

    /// <summary>
    /// Both palettes must keep the same keys, because Apply writes only the keys of the chosen
    /// palette, so a key missing from one would keep the other theme's brush after a switch. Every
    /// value must parse with ColorConverter, or Apply throws partway and leaves old and new brushes
    /// mixed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Dark = new Dictionary<string, string>
    {
        ["BtWindowBg"] = "#050C08",
        ["BtCard"] = "#0D1F14",
        ["BtCardBorder"] = "#1E4D32",
        ["BtRowBorder"] = "#2A5C42",
        ["BtRowBg"] = "#0A1510",
        ["BtSearchBorder"] = "#2A5C42",
        ["BtInputBg"] = "#0A1510",
        ["BtText"] = "#FFFFFF",
        ["BtTextMuted"] = "#A5D6A7",
        ["BtFooterText"] = "#4A5D52",
        ["BtErrorText"] = "#FFAB91",
        ["BtAccent"] = "#66BB6A",
        ["BtAccentMuted"] = "#81C784",
        ["BtWordmark"] = "#66BB6A",
        ["BtBrandWordmark"] = "#3EA53E",
        ["BtDisconnect"] = "#E57373",
        ["BtToggleOffTrack"] = "#2F4A3A",
        ["BtToggleThumb"] = "#F5F5F5",
        ["BtPauseTrack"] = "#122A1C",
        ["BtPauseTrackChecked"] = "#1B4D32",
        ["BtCancelBg"] = "#2A1C1C",
        ["BtCancelBorder"] = "#5C3A3A",
        ["BtCancelHover"] = "#3D2525",
        ["BtCaptionGlyph"] = "#A5D6A7",
        ["BtCaptionHover"] = "#1A3328",
        ["BtCaptionCloseHover"] = "#8B2F2F",
        ["BtModalBg"] = "#2D2D2D",
        ["BtModalBorder"] = "#4A4A4A",
        ["BtModalText"] = "#FFFFFF",
        ["BtAccountPillBorder"] = "#6B6B6B",
        ["BtAccountPillHover"] = "#3A3A3A",
        ["BtRegionActiveBg"] = "#0F2818",
        ["BtRegionActiveText"] = "#FFFFFF",
        ["BtScrollBg"] = "#080C0A",
        ["BtScrollThumb"] = "#3D5248",
        ["BtComboBg"] = "#000000",
        ["BtComboFg"] = "#FFFFFF",
        ["BtComboBorder"] = "#333333",
        ["BtComboGlyph"] = "#E0E0E0",
        ["BtComboHover"] = "#1A1A1A",
        ["BtComboSelected"] = "#143D28",
        ["BtLockGlyph"] = "#5A6B5E",
    };

    private static readonly IReadOnlyDictionary<string, string> Light = new Dictionary<string, string>
    {
        ["BtWindowBg"] = "#F4F7F6",
        ["BtCard"] = "#FFFFFF",
        ["BtCardBorder"] = "#E2E8E5",
        ["BtRowBorder"] = "#E2E8E5",
        ["BtRowBg"] = "#F8FAF9",
        ["BtSearchBorder"] = "#D1D9D5",
        ["BtInputBg"] = "#FFFFFF",
        ["BtText"] = "#1B2A22",
        ["BtTextMuted"] = "#5C6B65",
        ["BtFooterText"] = "#7A8C84",
        ["BtErrorText"] = "#C62828",
        ["BtAccent"] = "#2E7D32",
        ["BtAccentMuted"] = "#43A047",
        ["BtWordmark"] = "#2E7D32",
        ["BtBrandWordmark"] = "#006B00",
        ["BtDisconnect"] = "#D24C4C",
        ["BtToggleOffTrack"] = "#CFD8D2",
        ["BtToggleThumb"] = "#FFFFFF",
        ["BtPauseTrack"] = "#EDF2EF",
        ["BtPauseTrackChecked"] = "#C5E1C8",
        ["BtCancelBg"] = "#FCE7E7",
        ["BtCancelBorder"] = "#E5B5B5",
        ["BtCancelHover"] = "#F8D6D6",
        ["BtCaptionGlyph"] = "#5C6B65",
        ["BtCaptionHover"] = "#E0E5E2",
        ["BtCaptionCloseHover"] = "#D24C4C",
        ["BtModalBg"] = "#FFFFFF",
        ["BtModalBorder"] = "#D1D9D5",
        ["BtModalText"] = "#1B2A22",
        ["BtAccountPillBorder"] = "#D1D9D5",
        ["BtAccountPillHover"] = "#EDF2EF",
        ["BtRegionActiveBg"] = "#2E7D32",
        ["BtRegionActiveText"] = "#FFFFFF",
        ["BtScrollBg"] = "#F0F2F1",
        ["BtScrollThumb"] = "#B5BFB9",
        ["BtComboBg"] = "#FFFFFF",
        ["BtComboFg"] = "#1B2A22",
        ["BtComboBorder"] = "#D1D9D5",
        ["BtComboGlyph"] = "#5C6B65",
        ["BtComboHover"] = "#F0F4F2",
        ["BtComboSelected"] = "#DEEFE0",
        ["BtLockGlyph"] = "#9AA8A1",
    };

    private static readonly Color DarkGlow =
        (Color)ColorConverter.ConvertFromString("#009600");
    private static readonly Color LightGlow =
        (Color)ColorConverter.ConvertFromString("#43A047");

    public static void Apply(Application app, bool dark)
    {
        // A null application is ignored, and the stored mode stays unchanged.
        if (app is null)
        {
            return;
        }

        // Set before the brushes change, so IsDark already reports the new mode.
        s_isDark = dark;

        var palette = dark ? Dark : Light;

        var resources = app.Resources;

        // Replace each solid-color brush instance so WPF StaticResource consumers refresh (mutating Freezable descrips often won't repaint).
        foreach (var (key, hex) in palette)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);

            // Recolouring an unfrozen brush in place reaches elements that still hold that
            // instance; a frozen brush cannot change and is only replaced.
            if (resources[key] is SolidColorBrush sc && !sc.IsFrozen)
            {
                sc.Color = color;
            }

            // Assigning also adds the key when it was absent.
            resources[key] = new SolidColorBrush(color);
        }

        resources[GlowColorKey] = dark ? DarkGlow : LightGlow;

        // Update active windows' title bars.
        foreach (Window window in app.Windows)
        {
            // Only windows already in app.Windows are updated here.
            ApplySystemTitleBar(window, dark);
        }
    }

    public static void ApplySystemTitleBar(Window window)
    {
        // Uses the mode from the last Apply, or dark if Apply has not run.
        ApplySystemTitleBar(window, s_isDark);
    }

    public static void ApplySystemTitleBar(Window window, bool dark)
    {
        if (window is null)
        {
            return;
        }

        // The handle stays zero until the native window exists, so a call made before then does
        // nothing and must be repeated later.
        var hwnd = new WindowInteropHelper(window).Handle;

        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // The returned HRESULTs are ignored, and the catch absorbs errors such as a missing
        // dwmapi.dll or entry point, leaving the caption unchanged.
        try
        {
            int darkMode = dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));

            // Dark uses a black caption; light restores the OS default caption colour.
            uint captionColor = dark ? 0u : DWMWA_COLOR_DEFAULT;
            // The uint overload is needed because DWMWA_COLOR_DEFAULT is larger than int.MaxValue.
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(uint));
        }
        catch
        {
            // Non-modern builds / old Windows — ignore.
        }
    }
}
