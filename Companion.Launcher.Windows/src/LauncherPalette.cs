/*
 * Converts a LauncherTheme's 0xRRGGBB integers into WinForms colours once per palette. It also
 * builds labels and buttons already styled in those colours, so the window does not set them each
 * time. Primary buttons use the accent fill with black text. Other buttons use the surface fill
 * with the theme's text colour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Companion.Launcher.Core;

namespace Companion.Launcher.Windows;

/// <summary>The theme's colours as WinForms colours, and the labels and buttons drawn in them.</summary>
internal sealed class LauncherPalette(LauncherTheme theme)
{
    public Color Background { get; } = Rgb(theme.Background);
    public Color Rail { get; } = Rgb(theme.Rail);
    public Color Surface { get; } = Rgb(theme.Surface);
    public Color Line { get; } = Rgb(theme.Line);
    public Color Text { get; } = Rgb(theme.Text);
    public Color Muted { get; } = Rgb(theme.Muted);
    public Color Accent { get; } = Rgb(theme.Accent);
    public Color Success { get; } = Rgb(theme.Success);
    public Color Error { get; } = Rgb(theme.Error);

    /// <summary>The theme holds 0xRRGGBB, so the colour is made opaque.</summary>
    private static Color Rgb(int value) => Color.FromArgb(255, Color.FromArgb(value));

    /// <summary>
    /// Each call returns a new Font, so every label and button gets its own instance.
    /// </summary>
    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    public Label Label(string text, float size, Color? color = null) =>
        new() { Text = text, AutoSize = true, Font = Font(size), ForeColor = color ?? Text };

    public Button Button(string text, Action onClick, bool primary = false, int width = 140)
    {
        var button = new Button
        {
            Text = text,
            Width = width,
            Height = 40,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Surface,
            ForeColor = primary ? Color.Black : Text,
            Font = Font(10F, FontStyle.Bold)
        };
        // The delegate drops sender and event args, so the caller's action takes no parameters.
        button.Click += delegate { onClick(); };
        return button;
    }
}
