/*
 * Holds the customer display config that is returned and the request that reorders media and sets
 * image seconds.
 */
namespace Galvotec.Pos.Contracts.CustomerDisplay;

public sealed record CustomerDisplayConfigDto(IReadOnlyList<CustomerDisplayMediaDto> Media, int ImageSeconds, string BusinessName);

public sealed record CustomerDisplayConfigRequest
{
    public IReadOnlyList<Guid> Order { get; init; } = Array.Empty<Guid>();
    public int ImageSeconds { get; init; } = 8;
}
