/*
 * Holds the board setup wizard's state as observable properties for binding, with no navigation
 * logic of its own. Setting Step raises change notifications for every flag derived from it, so
 * only one step flag is true at a time. Rotation feeds RotationText, and GroupMode feeds
 * IsSplitMode and IsStaggerMode.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Tahta Kurulum Sihirbazı'nın saf durumu: tahta kodu → yön → döndürme → grup →
/// içerik → tamam.
/// </summary>
public sealed partial class BoardWizard : ObservableObject
{
    /// <summary>
    /// Any new property computed from Step must be added to this list, or views bound to it will
    /// not refresh when the step changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StepNumber), nameof(IsCodeStep), nameof(IsOrientationStep),
        nameof(IsRotationStep), nameof(IsContentStep), nameof(IsDoneStep), nameof(IsGroupStep), nameof(CanCancel))]
    private BoardWizardStep _step = BoardWizardStep.Code;
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _isPortrait;         // false = Landscape
    /// <summary>
    /// RotationText names 90 and 270. Any other value, including 180, shows the no-rotation text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RotationText))]
    private int _rotation;                                  // 0 / 90 / 270
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private BoardOption? _schedule;
    [ObservableProperty] private BoardOption? _playlist;
    /// <summary>
    /// HasNeighbor is true only when a neighbor is chosen and its Id is not null, so an option with
    /// a null Id counts as no neighbor.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor("HasNeighbor")]
    private BoardOption? _neighbor;
    public bool HasNeighbor => Neighbor?.Id is not null;
    /// <summary>
    /// Starts as an empty list rather than null, so bindings can enumerate it before options are
    /// loaded.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<BoardOption> _neighborOptions = Array.Empty<BoardOption>();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSplitMode), nameof(IsStaggerMode))]
    private MenuBoardGroupMode _groupMode = MenuBoardGroupMode.SplitMenu;
    [ObservableProperty] private string? _groupRecommendation;

    public MenuBoardScreenDto? Screen { get; set; }

    public bool IsSplitMode => GroupMode == MenuBoardGroupMode.SplitMenu;
    public bool IsStaggerMode => GroupMode == MenuBoardGroupMode.Stagger;

    public string? DefaultContentText { get; set; }

    /// <summary>İlerleme göstergesi 1..4: kod / yön ve döndürme / grup / içerik ve tamam.</summary>
    public int StepNumber => Step switch
    {
        BoardWizardStep.Code => 1,
        BoardWizardStep.Orientation or BoardWizardStep.Rotation => 2,
        BoardWizardStep.Group => 3,
        _ => 4
    };

    public bool IsGroupStep => Step == BoardWizardStep.Group;

    /// <summary>
    /// Cancel is offered at every step except Done.
    /// </summary>
    public bool CanCancel => Step != BoardWizardStep.Done;

    public bool IsCodeStep => Step == BoardWizardStep.Code;
    public bool IsOrientationStep => Step == BoardWizardStep.Orientation;
    public bool IsRotationStep => Step == BoardWizardStep.Rotation;
    public bool IsContentStep => Step == BoardWizardStep.Content;
    public bool IsDoneStep => Step == BoardWizardStep.Done;

    /// <summary>Döndürme durumu metni.</summary>
    public string RotationText => Rotation switch
    {
        90 => "Şu an: 90° sağa çevrili",
        270 => "Şu an: 90° sola çevrili",
        _ => "Şu an: döndürme yok"
    };
}
