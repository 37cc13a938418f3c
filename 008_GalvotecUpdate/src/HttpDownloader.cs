namespace Galvotec.Update;

/// <summary>
/// Paketi geçici dosyaya indirir, boyut ve SHA-256 ile doğrular ve ancak ondan sonra hedef adına taşır;
/// doğrulanmayan indirme silinir.
/// </summary>
public static class HttpDownloader
{
    /// <param name="configure">Optional hook on the request before it is sent, for example to sign it.</param>
    public static async Task DownloadAsync(HttpClient http, string? url, string target, long size, string sha256,
        IUpdateLog? log, CancellationToken ct, Action<HttpRequestMessage>? configure = null)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new UpdateRejectedException("bad_package", "İndirme adresi yok: " + Path.GetFileName(target));
        var part = target + ".part";
        log?.Info($"İndiriliyor: {url} ({size} bayt)");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            configure?.Invoke(request);
            using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true);
                await input.CopyToAsync(output, ct);
            }
            PackageStager.VerifyPackageFile(part, size, sha256);
            File.Move(part, target, overwrite: true);
        }
        catch
        {
            try { File.Delete(part); } catch (IOException) { }
            throw;
        }
    }
}
