namespace Galvotec.Pos.Desktop.Services;

/// <summary>The catalogue of stock product pictures.</summary>
public interface IProductImageLibrary
{
    bool IsAvailable { get; }

    IReadOnlyList<string> Categories { get; }

    IReadOnlyList<LibraryMatch> Suggest(string productName, int minScore = 50, int max = 6);

    IReadOnlyList<LibraryImage> Search(string text, string category);

    byte[] ReadLarge(LibraryImage image);

    System.Windows.Media.Imaging.BitmapSource LoadThumbnail(LibraryImage image);
}
