/*
 * Exposes each widget setting as an array of every enum value plus a selected value that reads and
 * writes SystemSettingsData directly. Each setter goes through Change, which acts only when the
 * value differs: it stores the value, saves the settings, raises PropertyChanged for the calling
 * property and then raises that setting's own event.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using VelraTix.Core.Enums;
using VelraTix.Data.Settings;

namespace NorleRex.ViewModels;

/// <summary>
/// The widget's appearance, size and colour: each change is saved and announced.
/// </summary>
public class SystemSettingsVM : ObservableObject
{
    public event Action SystemSettingsAppearanceChanged;
    public event Action SystemSettingsSizeChanged;
    public event Action SystemSettingsColourChanged;

    public SystemSettingsAppearance[] Appearances { get; } = Enum.GetValues<SystemSettingsAppearance>();
    public SystemSettingsSize[] Sizes { get; } = Enum.GetValues<SystemSettingsSize>();
    public SystemSettingsColour[] Colours { get; } = Enum.GetValues<SystemSettingsColour>();

    public SystemSettingsAppearance SelectedAppearance
    {
        get => SystemSettingsData.WidgetAppearance;
        set => Change(SystemSettingsData.WidgetAppearance != value, () => SystemSettingsData.WidgetAppearance = value, SystemSettingsAppearanceChanged);
    }

    public SystemSettingsSize SelectedSize
    {
        get => SystemSettingsData.WidgetSize;
        set => Change(SystemSettingsData.WidgetSize != value, () => SystemSettingsData.WidgetSize = value, SystemSettingsSizeChanged);
    }

    public SystemSettingsColour SelectedColour
    {
        get => SystemSettingsData.WidgetColour;
        set => Change(SystemSettingsData.WidgetColour != value, () => SystemSettingsData.WidgetColour = value, SystemSettingsColourChanged);
    }

    /// <summary>
    /// CallerMemberName fills in the name of the property whose setter called, for example
    /// SelectedSize, so the notification is raised for that property.
    /// </summary>
    private void Change(bool changed, Action set, Action announce, [CallerMemberName] string propertyName = null)
    {
        if (!changed) return;
        set();
        // The save comes before the notifications, so the setting is written even if a handler
        // throws.
        SystemSettingsData.SaveSettings();
        OnPropertyChanged(propertyName);
        announce?.Invoke();
    }
}
