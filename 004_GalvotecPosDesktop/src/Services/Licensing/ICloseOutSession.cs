namespace Galvotec.Pos.Desktop.Services.Licensing;

public interface ICloseOutSession
{
    Task<bool> SignInAsync(string reason, CancellationToken ct);

    Task EndAsync();
}
