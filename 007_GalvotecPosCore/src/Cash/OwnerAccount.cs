/*
 * Keeps an owner account's name, kind and active flag. The public constructor starts the account
 * active, and Update replaces all three at once, passing the name to RequireText with
 * name_required and a limit of 60 on both paths.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Cash;

/// <summary>
/// İşletme sahibi hesabı.
/// </summary>
public sealed class OwnerAccount : Entity
{
    private OwnerAccount() { Name = string.Empty; }

    public OwnerAccount(string name, OwnerAccountKind kind)
    {
        Name = RequireText(name, ErrorCodes.NameRequired, 60);
        Kind = kind;
        IsActive = true;
    }

    /// <summary>Hesabın adı.</summary>
    public string Name { get; private set; }

    public OwnerAccountKind Kind { get; private set; }

    public bool IsActive { get; private set; }

    public void Update(string name, OwnerAccountKind kind, bool isActive)
    {
        Name = RequireText(name, ErrorCodes.NameRequired, 60);
        Kind = kind;
        IsActive = isActive;
    }
}
