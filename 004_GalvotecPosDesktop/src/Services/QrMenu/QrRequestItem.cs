using CommunityToolkit.Mvvm.ComponentModel;

using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services.QrMenu;

/// <summary>
/// İstek satırı (yönetim ekranı): sunucu kaydı ve ondan türetilen metinler. Kayıt canlı olayla
/// değişince satır nesnesi yerinde kalır, türetilen alanlar yeniden bildirilir.
/// </summary>
public sealed partial class QrRequestItem : ObservableObject
{
   /// <summary>
   /// Every derived property reads Dto, so replacing Dto must notify all of them. A new derived
   /// property has to be added to this list or the view will not refresh it.
   /// </summary>
   [ObservableProperty, NotifyPropertyChangedFor(nameof(Id), nameof(TableId), nameof(TableName), nameof(Kind),
      nameof(KindText), nameof(Glyph), nameof(IsOrder), nameof(IsOpen), nameof(StatusText), nameof(LinesText),
      nameof(TotalText), nameof(NoteText), nameof(HasNote), nameof(TimeText), nameof(CanSee), nameof(CanDecide))]
   private QrTableRequestDto _dto;

   private static readonly System.Globalization.CultureInfo KulturBilinmez =
      System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

   public QrRequestItem(QrTableRequestDto dto) => Dto = dto;

   public Guid Id => Dto.Id;
   public Guid? TableId => Dto.TableId;
   public string TableName => Dto.TableName;
   public QrTableRequestKind Kind => Dto.Kind;
   public bool IsOrder => Dto.Kind == QrTableRequestKind.Order;
   public bool IsOpen => Dto.IsOpen;

   /// <summary>
   /// "Gördüm": açık ve sipariş olmayan istekler. Karar: açık siparişler.
   /// </summary>
   public bool CanSee => IsOpen && !IsOrder;
   /// <summary>
   /// CanSee and CanDecide never hold at once, and a closed request has neither.
   /// </summary>
   public bool CanDecide => IsOpen && IsOrder;

   /// <summary>İsteğin türü, metin olarak.</summary>
   public string KindText => QrRequestTexts.Kind(Dto.Kind);
   /// <summary>
   /// Any kind other than BillRequest and OrderReady falls back to the bell.
   /// </summary>
   public string Glyph => Dto.Kind switch
   {
      QrTableRequestKind.Bill => "💰",
      QrTableRequestKind.Order => "🍽",
      _ => "🔔"
   };

   public string StatusText => QrRequestTexts.Status(Dto.Status, Dto.HandledBy, Dto.Message);

   /// <summary>İsteğin yerel saatle zamanı.</summary>
   public string TimeText => Dto.CreatedAt.ToLocalTime().ToString("d MMMM HH:mm", KulturBilinmez);

   public string NoteText => Dto.Note;
   /// <summary>
   /// Whitespace-only notes count as no note, so the note area stays hidden for them.
   /// </summary>
   public bool HasNote => !string.IsNullOrWhiteSpace(Dto.Note);

   /// <summary>Sipariş satırları, her ürün bir satırda: adet, ürün, porsiyon, seçenekler ve not.</summary>
   public string LinesText => string.Join(Environment.NewLine, Dto.Lines.Select(l =>
      $"{l.Quantity}× {l.ProductName}"
      + (l.PortionName is null ? "" : " (" + l.PortionName + ")")
      + (l.Modifiers.Count == 0 ? "" : " · " + string.Join(", ", l.Modifiers))
      + (string.IsNullOrWhiteSpace(l.Note) ? "" : " — " + l.Note)));

   /// <summary>Tahmini tutar metni; tutar yoksa null.</summary>
   public string? TotalText =>
      Dto.DisplayTotal is { } tutar
         ? QrRequestTexts.EstimatedTotal(Money.Format(tutar, "EUR"))
         : null;
}
