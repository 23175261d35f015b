/*
 * Holds the graphics-preview background choice, maps it to an override RGB value and saves it to
 * the app settings. Option indices line up with SettingValues by position. Changing the option, or
 * typing a complete colour, runs Update. Update re-resolves the colour, persists the settings, and
 * raises Changed only when OverrideRgb actually differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

/// <summary>The app preference for which background colour graphics previews should use; kept in the app settings.</summary>
public partial class GraphicBgDisplayViewModel : ObservableObject
{
    public const int MagentaOption = 0;
    public const int GameColorOption = 1;
    public const int CustomOption = 2;
    public const uint Magenta = 0xFF00FF;

    private static readonly string[] SettingValues = { "Magenta", "Game", "Custom" };

    public IReadOnlyList<string> Options { get; } =
    [
        "Magenta (#FF00FF)",
        "Game colour",
        "Custom",
    ];

    public bool IsCustom => SelectedOptionIndex == CustomOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    private int _selectedOptionIndex;

    [ObservableProperty]
    private string _customColorText;

    /// <summary>The background colour previews should use, or null for the game's own colour.</summary>
    public uint? OverrideRgb { get; private set; }

    /// <summary>Fires whenever <see cref="OverrideRgb"/> changes.</summary>
    public event Action? Changed;

    public GraphicBgDisplayViewModel(string display, string customColor)
    {
        // An unrecognised or null setting gives index -1, which Math.Max turns into the Magenta
        // option; matching ignores case. Setting fields directly here skips the change handlers,
        // so construction writes nothing.
        _selectedOptionIndex = Math.Max(0, Array.FindIndex(SettingValues, v => string.Equals(v, display, StringComparison.OrdinalIgnoreCase)));
        _customColorText = customColor ?? "";
        OverrideRgb = Resolve();
    }

    public static GraphicBgDisplayViewModel FromAppSettings()
    {
        var settings = AppSettingsService.Load();
        return new GraphicBgDisplayViewModel(settings.GraphicsBgDisplay, settings.GraphicsBgCustomColor);
    }

    /// <summary>Parses '#RRGGBB' or 'RRGGBB' into an RGB value.</summary>
    public static bool TryParseRgb(string? text, out uint rgb)
    {
        rgb = 0;
        // TrimStart removes every leading '#', and exactly six hex digits must remain, so
        // "#00ff80" parses to 0x00FF80 while "#0f8" fails.
        var hex = (text ?? "").Trim().TrimStart('#');
        return hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
    }

    private uint? Resolve() => SelectedOptionIndex switch
    {
        MagentaOption => Magenta,
        CustomOption => TryParseRgb(CustomColorText, out var rgb) ? rgb : OverrideRgb,
        _ => null,
    };

    private void Update()
    {
        // Holds the newly resolved colour; settings are saved even when it matches the current
        // one.
        var previous = Resolve();
        Persist();
        if (previous == OverrideRgb) return;
        OverrideRgb = previous;
        Changed?.Invoke();
    }

    private void Persist()
    {
        var settings = AppSettingsService.Load();
        settings.GraphicsBgDisplay = SettingValues[Math.Clamp(SelectedOptionIndex, 0, SettingValues.Length - 1)];
        // Unparseable custom text leaves the stored colour as it was, while the option name is
        // still written.
        if (TryParseRgb(CustomColorText, out var custom))
            settings.GraphicsBgCustomColor = $"#{custom:X6}";
        AppSettingsService.Save(settings);
    }

    partial void OnSelectedOptionIndexChanged(int value) => Update();

    partial void OnCustomColorTextChanged(string value)
    {
        // Applies as soon as a complete colour has been typed.
        if (TryParseRgb(value, out _)) Update();
    }
}
