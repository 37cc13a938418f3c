/*
 * Holds view models for label-settings rows: a category row with an on/off flag and a product row
 * with a three-state mode. Each row calls the callback passed to its constructor whenever its flag
 * or mode changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Etiket Ayarları penceresinin kategori satırı.
/// </summary>
public sealed partial class CupLabelCategoryRow : ObservableObject
{
    private readonly Action _changed;

    public CupLabelCategoryRow(Guid id, string name, bool isOn, Action changed)
    {
        _changed = changed;
        // Setting the backing field directly, not the property, keeps construction from raising
        // the change callback.
        Id = id; Name = name; _isOn = isOn;
    }

    public Guid Id { get; }
    public string Name { get; }

    [ObservableProperty]
    private bool _isOn;

    partial void OnIsOnChanged(bool value) => _changed();
}

/// <summary>
/// Ürün bazlı etiket kuralı. Üç durum: İZLE, AÇIK, KAPALI.
/// </summary>
public sealed partial class CupLabelProductRow : ObservableObject
{
    private readonly Action _changed;
    public const int Follow = 0, On = 1, Off = 2;

    public CupLabelProductRow(Guid id, Guid categoryId, string name, int mode, Action changed)
    {
        _changed = changed;
        // The backing field is set directly so that the initial mode does not trigger the
        // callback.
        Id = id; CategoryId = categoryId; Name = name; _mode = mode;
    }

    public Guid Id { get; }
    public Guid CategoryId { get; }
    public string Name { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFollow), nameof(IsOnMode), nameof(IsOffMode))]
    private int _mode;

    /// <summary>
    /// Setters act only on true and ignore false, so a radio-style binding switches Mode once, and
    /// the three flags refresh together.
    /// </summary>
    public bool IsFollow { get => Mode == Follow; set { if (value) Mode = Follow; } }
    public bool IsOnMode { get => Mode == On; set { if (value) Mode = On; } }
    public bool IsOffMode { get => Mode == Off; set { if (value) Mode = Off; } }

    partial void OnModeChanged(int value) => _changed();
}
