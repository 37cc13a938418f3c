using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>The server API under the name the capture tour uses; it is <see cref="IPosApi"/>.</summary>
public interface IApiClient : IPosApi
{
}
