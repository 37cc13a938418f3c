namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Takes the minimum client version the server reports.</summary>
public interface IClientCompatibility
{
    void Report(string minClientVersion);
}
