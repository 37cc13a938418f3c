using System.ComponentModel;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Reminds after sign-in that a newer version is available.</summary>
public interface IUpdateReminder : INotifyPropertyChanged
{
    string? BandText { get; }

    Task CheckAfterLoginAsync();

    void DismissBand();
}
