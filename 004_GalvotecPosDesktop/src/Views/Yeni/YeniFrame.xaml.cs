using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views.Yeni;

/// <summary>
/// YENİ görünümün üst çerçevesi: klasik uygulama çubuğu ile durum çubuğunun yerini alır
/// (gezinme, kullanıcı, saat, bağlantı); kabuğun görünüm modeline bağlanır.
/// </summary>
public partial class YeniFrame : UserControl
{
    public YeniFrame() => InitializeComponent();
}
