/*
 * Loads a product image catalogue from a JSON index in a folder and answers lookups against it.
 * The constructor keeps only entries that have a name and a file, and whose file exists. For each
 * kept entry it folds the name and keys into match strings. Suggest ranks images against a product
 * name in score tiers, and Search filters them by category and substring. ReadLarge and
 * LoadThumbnail read the image files on demand. IO, access or JSON errors while loading leave the
 * library empty rather than throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Desktop.Services;

public sealed class ProductImageLibrary : IProductImageLibrary
{
    public const string FolderName = "UrunGorselleri";

    /// <summary>
    /// 80 is the score Suggest gives a key equal to the name with its parenthetical removed, so
    /// this threshold admits only exact and base-name matches.
    /// </summary>
    public const int AutoApplyMinScore = 80;

    /// <summary>
    /// Lazy&lt;T&gt; builds the shared instance once, on first access to Default, and loads its
    /// index at that moment.
    /// </summary>
    private static readonly Lazy<ProductImageLibrary> lazyDefault = new Lazy<ProductImageLibrary>(() => new ProductImageLibrary(DefaultDirectory));

    public static ProductImageLibrary Default => lazyDefault.Value;

    /// <summary>
    /// Resolved against the application's base directory, so it does not depend on the working
    /// directory.
    /// </summary>
    public static string DefaultDirectory => Path.Combine(System.AppContext.BaseDirectory, baa.gaz.aNy(), baa.gaz.aNZ());

    private readonly string directory;

    public ProductImageLibrary(string directory)
    {
        this.directory = directory;
        try
        {
            string path = Path.Combine(this.directory, baa.gaz.aNz());
            if (File.Exists(path))
            {
                // A JSON document that is the literal null deserializes to null, which the next
                // line treats as an empty list.
                LibraryFile item = JsonSerializer.Deserialize<LibraryFile>(File.ReadAllBytes(path));
                foreach (LibraryImage product in item?.Products ?? new List<LibraryImage>())
                {
                    if (!string.IsNullOrWhiteSpace(product.Name) && !string.IsNullOrWhiteSpace(product.File) && File.Exists(Path.Combine(this.directory, product.File)))
                    {
                        // Match keys are the name plus every alias, folded, with empties and
                        // duplicates removed; for example "Çay (Büyük)" becomes "cay buyuk".
                        product.Folded = new string[1] { product.Name }.Concat(product.Keys).Select(TextFold.Normalize).Where((string k) => k.Length > 0)
                            .Distinct()
                            .ToArray();
                        images.Add(product);
                        // Categories keep first-seen order without repeats.
                        if (!categories.Contains(product.Category))
                        {
                            categories.Add(product.Category);
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            // Clearing makes loading all-or-nothing, so no half-read catalogue survives an error.
            images.Clear();
            categories.Clear();
        }
    }

    public string Directory => directory;

    public bool IsAvailable => images.Count > 0;

    public IReadOnlyList<LibraryImage> Images => images;

    public IReadOnlyList<string> Categories => categories;

    /// <summary>
    /// Field initializers run before the constructor body, so both lists exist when the constructor
    /// fills them, even though they are declared below it.
    /// </summary>
    private readonly List<LibraryImage> images = new List<LibraryImage>();

    private readonly List<string> categories = new List<string>();

    public IReadOnlyList<LibraryMatch> Suggest(string productName, int minScore = 50, int max = 6)
    {
        string source = TextFold.Normalize(productName);
        if (source.Length == 0)
        {
            return Array.Empty<LibraryMatch>();
        }
        // For example, "Ayran (Büyük)" gives source "ayran buyuk" and sourceBase "ayran". A key
        // "ayran buyuk" scores 100 and a key "ayran" scores 80.
        string sourceBase = TextFold.Normalize(TextFold.StripParentheses(productName));
        List<(LibraryMatch Match, int KeyLen)> list = new List<(LibraryMatch, int)>();
        foreach (LibraryImage image in images)
        {
            int score = 0;
            int keyLen = 0;
            string[] folded = image.Folded;
            foreach (string key in folded)
            {
                int keyScore;
                if (key == source)
                {
                    keyScore = 100;
                }
                else if (key == sourceBase)
                {
                    keyScore = 80;
                }
                else if (key.Length >= 3 && TextFold.ContainsWord(source, key))
                {
                    keyScore = 60;
                }
                else
                {
                    // Last tier: the base name appears as a whole word inside a longer key. Keys
                    // that match no tier do not count at all.
                    if (sourceBase.Length < 3 || !TextFold.ContainsWord(key, sourceBase))
                    {
                        continue;
                    }
                    keyScore = 50;
                }
                // Each image keeps its best key score, and on a tie the longer matched key, which
                // is used later as the secondary sort.
                if (keyScore > score || (keyScore == score && key.Length > keyLen))
                {
                    score = keyScore;
                    keyLen = key.Length;
                }
            }
            if (score >= minScore)
            {
                list.Add((new LibraryMatch(image, score), keyLen));
            }
        }
        // Results are ordered by score, then by matched key length, then by name using a
        // case-insensitive Turkish comparer, and cut to max.
        return list.OrderByDescending<(LibraryMatch Match, int KeyLen), int>(((LibraryMatch Match, int KeyLen) x) => x.Match.Score).ThenByDescending<(LibraryMatch Match, int KeyLen), int>(((LibraryMatch Match, int KeyLen) x) => x.KeyLen).ThenBy<(LibraryMatch Match, int KeyLen), string>(((LibraryMatch Match, int KeyLen) x) => x.Match.Image.Name, StringComparer.Create(Galvotec.Pos.Desktop.Domain.Money.Turkish, ignoreCase: true))
            .Select<(LibraryMatch Match, int KeyLen), LibraryMatch>(((LibraryMatch Match, int KeyLen) x) => x.Match)
            .Take(max)
            .ToList();
    }

    public IReadOnlyList<LibraryImage> Search(string text, string category)
    {
        string q = TextFold.Normalize(text);
        IEnumerable<LibraryImage> enumerable = images;
        // A null category means no category filter; otherwise the category must match exactly.
        if (category != null)
        {
            enumerable = enumerable.Where((LibraryImage i) => i.Category == category);
        }
        if (q.Length > 0)
        {
            // The query is a raw ordinal substring of any folded key, so "cay" also finds "cayli
            // kek". An empty query leaves the category filter as the only one.
            enumerable = enumerable.Where((LibraryImage i) => i.Folded.Any((string k) => k.Contains(q, StringComparison.Ordinal)));
        }
        return enumerable.ToList();
    }

    /// <summary>
    /// Returns the full file bytes, or null when the file is missing or unreadable.
    /// </summary>
    public byte[] ReadLarge(LibraryImage image)
    {
        try
        {
            string path = Path.Combine(directory, image.File);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    public System.Windows.Media.Imaging.BitmapSource LoadThumbnail(LibraryImage image)
    {
        try
        {
            // Prefers a copy in a subfolder and falls back to the main image file when no such
            // copy exists.
            string path = Path.Combine(directory, baa.gaz.anA(), image.File);
            if (!File.Exists(path))
            {
                path = Path.Combine(directory, image.File);
            }
            return File.Exists(path) ? Galvotec.Pos.Desktop.Domain.ProductImageShrinker.Load(File.ReadAllBytes(path), 160) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed class LibraryFile
    {
        [JsonPropertyName("urunler")]
        public List<LibraryImage> Products { get; init; }
    }
}
