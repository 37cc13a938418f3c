// Stand-in for the licence and trial cloud (activation, refresh, status, deactivation, licence claim
// and trial sign-up), a server that can't be had here. It refuses every request with the error
// envelope the licensing client reads ({"code","message","serverTime"}), so no licence, lease or
// trial is ever granted. Start it with: dotnet run --project stubs/LicenseCloud -- <port>
using System.Net;
using System.Text.Json;

namespace Galvotec.Stubs.LicenseCloud;

public sealed class LicenseCloudStandIn : IDisposable
{
    /// <summary>Refusal code for the trial routes (TrialErrorCodes.AlreadyUsed in the client).</summary>
    public const string TrialRefusal = "trial_already_used";

    /// <summary>Refusal code for every licence route (ErrorCodes.KeyNotFound in the client).</summary>
    public const string LicenceRefusal = "key_not_found";

    private readonly HttpListener _listener = new();

    public LicenseCloudStandIn(int port)
    {
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
    }

    public Uri BaseAddress { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            Refuse(context);
        }
    }

    private static void Refuse(HttpListenerContext context)
    {
        var path = context.Request.Url?.AbsolutePath ?? "";
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            code = path.Contains("/trial/", StringComparison.OrdinalIgnoreCase) ? TrialRefusal : LicenceRefusal,
            message = "Lisans bulutu bu ortamda yok; istek reddedildi.",
            serverTime = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        });
        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
