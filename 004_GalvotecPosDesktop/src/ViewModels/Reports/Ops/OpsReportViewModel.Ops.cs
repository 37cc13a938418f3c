/*
 * Display models for a cash report: a selectable chip wrapping one cash-view choice, plus
 * immutable rows whose values arrive preformatted as strings, with tone and flags for styling.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

public sealed partial class CashViewChip : ObservableObject {
    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
    public CashViewChip(ExecChoice<CashView> choice) {
      Choice = choice;
    }
    public ExecChoice<CashView> Choice {
      get;
    }
    public string Text {
      get => Choice.Text;
    }
  }
/// <summary>
/// Holds the source Dto beside its formatted columns, so session data stays reachable.
/// </summary>
public sealed record ExecCashRow(
  CashSessionRowDto Dto,
  string Date, string Register,
  string Opened, string Closed, string Opening,
  string CashSales, string InOut, string TopUp, string CardOther,
  string Expected, string Counted, string Difference,
  ExecTone Tone, bool OverThreshold, string Note) {
  }
  public sealed record ExecCashMovementRow(string Time, string Kind, string Amount, string Reason,
    string User, bool IsTopUp) {
  }
  public sealed record ExecCashPeriodRow(string Label, string Sessions, string Net,
    string Overage, string Shortage, ExecTone Tone) {
  }
