namespace Galvotec.Pos.Desktop.Services;

/// <summary>What this till sells most, and the last options chosen for each product.</summary>
public interface ISalesMemory
{
    IReadOnlyList<Guid> TopProducts(int count);

    ProductChoice? LastChoice(Guid productId);

    void RecordAdd(Guid productId, decimal quantity, ProductChoice? choice);
}
