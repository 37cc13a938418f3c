/*
 * Holds one selectable lead time in minutes, with display text from ReservationTexts and a
 * change-notifying selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

public sealed partial class ReservationLeadOption : ObservableObject
{
    public ReservationLeadOption(int minutes)
    {
        Minutes = minutes;
    }

    public int Minutes { get; }

    public string Text => ReservationTexts.LeadText(Minutes);

    /// <summary>
    /// The toolkit generates a notifying IsSelected property from this field, which is why the
    /// class is partial.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
