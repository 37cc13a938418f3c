using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Modal diyalogların temel sınıfı.</summary>
public abstract partial class DialogViewModel : ObservableObject
{
    protected DialogViewModel(string title) => Title = title;

    public string Title { get; }

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    [RelayCommand]
    private void Ok() => Accept();

    [RelayCommand]
    private void Dismiss() => Cancel();

    /// <summary>OK/Enter: girdi varsa sonucu ver ve kapat.</summary>
    public virtual void Accept() { }

    /// <summary>Escape/Kapat: iptal.</summary>
    public abstract void Cancel();

    /// <summary>Dokunmatik sanal klavyeden gelen ham metin (desteklemiyorsa false).</summary>
    public virtual bool HandleText(string text) => false;

    /// <summary>Fiziksel klavye tuşu. false = tuş işlenmedi.</summary>
    public virtual bool HandleKey(Key key)
    {
        // Enter and Escape are the only keys handled here; subclasses try their own input first
        // and fall back to this.
        switch (key)
        {
            case Key.Enter:
                Accept();
                return true;
            case Key.Escape:
                Cancel();
                return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// Bir GELECEK (Task) dönen diyaloklar: ViewModel cevabı verince kapanır ve çağıran await edebilir.
/// </summary>
public abstract class DialogViewModel<T> : DialogViewModel
{
    /// <summary>
    /// Continuations run asynchronously so an awaiting caller doesn't resume inside the command
    /// handler that called Close.
    /// </summary>
    private readonly TaskCompletionSource<T> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected DialogViewModel(string title) : base(title)
    { }

    /// <summary>Diyalog sonuçlanınca verilir (iptalde default).</summary>
    public Task<T> Result => _tcs.Task;

    /// <summary>
    /// TrySetResult ignores every call after the first, so a late Accept or Cancel after the result
    /// is set does nothing.
    /// </summary>
    protected void Close(T value) => _tcs.TrySetResult(value);

    /// <summary>
    /// On cancel the result is default: false for the bool dialogs, null for string and decimal?.
    /// Callers must treat that value as cancelled.
    /// </summary>
    public override void Cancel() => Close(default!);
}

/// <summary>Mesaj diyaloğu (bilgi/hata): Tamam tek buton.</summary>
public sealed class MessageDialogViewModel : DialogViewModel<bool>
{
    public MessageDialogViewModel(string title, string message, bool isError) : base(title)
    {
        Message = message;
        IsError = isError;
    }

    public string Message { get; }
    public bool IsError { get; }

    public override void Accept() => Close(true);
}

/// <summary>
/// Onay diyaloğu: buton metinleri verilmezse Evet/Hayır.
/// </summary>
public sealed class ConfirmDialogViewModel : DialogViewModel<bool>
{
    public ConfirmDialogViewModel(string title, string message, string? okText, string? cancelText, bool danger)
        : base(title)
    {
        Message = message;
        OkText = okText ?? Resources.Strings.Common_Yes;
        CancelText = cancelText ?? Resources.Strings.Common_No;
        IsDanger = danger;
    }

    public string Message { get; }
    public string OkText { get; }
    public string CancelText { get; }
    public bool IsDanger { get; }

    public override void Accept() => Close(true);
}
