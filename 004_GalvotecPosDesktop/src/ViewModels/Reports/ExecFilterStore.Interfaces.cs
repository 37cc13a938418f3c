using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>Yönetici özet raporu tonu (renk/durum) sınıflandırması — WPF'den bağımsız.</summary>
public enum ExecTone
{
    Neutral,
    Good,
    Bad,
    Warn,
    Muted
}

/// <summary>Küresel filtre state store'u (<see cref="ExecFilterState"/> üstündeki ince sarmalayıcı).</summary>
public interface IExecFilterStore
{
    /// <summary>
    /// Setter replaces the whole filter state rather than changing single fields.
    /// </summary>
    ExecFilterState State { get; set; }
    /// <summary>
    /// Null means no tab is waiting to be opened.
    /// </summary>
    ExecReportTab? PendingTab { get; set; }
}

/// <summary>Rapor sekmelerinin ortak sözleşmesi.</summary>
public interface IExecReportTab : INotifyPropertyChanged
{
    /// <summary>
    /// Identifies the tab, and matches the value that OpenTabRequested raises.
    /// </summary>
    ExecReportTab Key { get; }
    string Title { get; }
    bool IsAvailable { get; }
    bool SupportsCompare { get; }
    bool SupportsGranularity { get; }
    bool SupportsExtraFilters { get; }
    bool HasData { get; }
    string PdfTitle { get; }
    /// <summary>
    /// Takes a cancellation token, so a newer filter can abandon a load already running.
    /// </summary>
    Task LoadAsync(ExecReportFilter filter, CancellationToken ct);
    /// <summary>
    /// Returns the PDF as raw bytes, and writing the file is left to the caller.
    /// </summary>
    byte[] BuildPdf(ExecPdfContext context);
}

/// <summary>Başka bir rapor sekmesinin açılmasını isteyebilen sekmeler.</summary>
public interface IExecReportTabLink
{
    event Action<ExecReportTab>? OpenTabRequested;
}

/// <summary>Dosya/yazıcı işlemleri için ince soyutlama (VM'ler test edilebilir kalsın).</summary>
public interface IReportFileService
{
    void Open(string path);
    /// <summary>
    /// Returns whether printing succeeded, while Open reports nothing.
    /// </summary>
    bool Print(string path);
}
