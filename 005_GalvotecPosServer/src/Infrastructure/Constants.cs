namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>Folder names under the server's data directory.</summary>
public static class Constants
{
    /// <summary>The server's own files.</summary>
    public const string ServerPathSegment = "server";
    /// <summary>Product images (<see cref="ProductImages"/>).</summary>
    public const string ImageDirectoryName = "images";
}
