using Galvotec.Pos.Desktop.Views.Reports.Controls;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>Ödeme halkasının tek dilimi: ad, tutar, biçimli tutar, yüzde metni ve renk tonu.</summary>
public sealed record DonutSlice(string Name, decimal Amount, string AmountText, string ShareText, DonutTone Tone);
