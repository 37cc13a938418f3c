using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views.Yeni;

/// <summary>YENİ görünümün zemini: tüm satırların altında, temanın taban rengiyle boyanır; tıklamaları geçirir.</summary>
public sealed class YeniBackdrop : Border
{
    public YeniBackdrop()
    {
        IsHitTestVisible = false;
        SetResourceReference(BackgroundProperty, "Lk.B.Bg.Base");
    }
}
