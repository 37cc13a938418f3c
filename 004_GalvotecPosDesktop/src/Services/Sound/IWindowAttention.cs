namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Flashes the till's taskbar button until the order is seen.</summary>
public interface IWindowAttention
{
    void Request();

    void Clear();
}
