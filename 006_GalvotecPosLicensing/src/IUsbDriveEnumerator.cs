/*
 * Exposes one method that returns the removable drives as a read-only list.
 */
using System.Collections.Generic;

namespace Galvotec.Pos.Licensing;

/// <summary>Lists removable drives.</summary>
public interface IUsbDriveEnumerator
{
    IReadOnlyList<UsbDriveInfo> Enumerate();
}
