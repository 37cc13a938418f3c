namespace Galvotec.Pos.Printing.Labels;

/// <summary>
/// Görünür bardak etiketi metin kutusu (test ve hata ayıklama).
/// </summary>
/// <param name="Role">Başlık, gövde veya ayak.</param>
/// <param name="Text">Bu parçada görünen metin.</param>
/// <param name="SizePx">Kullanılan yazı boyutu.</param>
/// <param name="Left">Sol sınır.</param>
/// <param name="Top">Üst sınır.</param>
/// <param name="Right">Sağ sınır.</param>
/// <param name="Bottom">Alt sınır.</param>
public sealed record CupLabelText(string Role, string Text, float SizePx, float Left, float Top, float Right, float Bottom);

/// <summary>
/// Bir bardak etiketi çizimi: bitmap, görünür metin kutuları ve logonun
/// gösterilip gösterilmediği.
/// </summary>
/// <param name="Bitmap">Yazıcı bitmap'i.</param>
/// <param name="Texts">Görünür metin parçaları.</param>
/// <param name="LogoShown">Logo bu özette çizildi mi.</param>
public sealed record CupLabelRendering(LabelBitmap Bitmap, IReadOnlyList<CupLabelText> Texts, bool LogoShown);
