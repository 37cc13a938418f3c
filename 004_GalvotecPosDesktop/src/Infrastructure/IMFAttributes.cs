using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// Media Foundation's IMFAttributes, a COM interface bound by vtable slot, not by name. The
/// declaration order of the members must match the native slot order exactly. Reordering,
/// inserting or removing a member shifts every later call onto a different native method.
/// </summary>
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IMFAttributes
{
	/// <summary>
	/// With PreserveSig the native HRESULT comes back as the int result, and a failure does not
	/// throw. Callers must check for negative values themselves.
	/// </summary>
	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetItem(in Guid key, IntPtr value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetItemType(in Guid key, out int type);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int CompareItem(in Guid key, IntPtr value, out int result);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int Compare(IntPtr theirs, int matchType, out int result);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetUINT32(in Guid key, out uint value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetUINT64(in Guid key, out ulong value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetDouble(in Guid key, out double value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetStringLength(in Guid key, out uint length);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetString(in Guid key, IntPtr buffer, uint bufferSize, out uint length);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetAllocatedString(in Guid key, out IntPtr value, out uint length);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetBlobSize(in Guid key, out uint size);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetBlob(in Guid key, IntPtr buffer, uint bufferSize, out uint size);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetAllocatedBlob(in Guid key, out IntPtr buffer, out uint size);

	/// <summary>
	/// The second Guid is an interface id, and the object comes back as a raw IntPtr. The caller
	/// then holds that reference and must release it.
	/// </summary>
	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetUnknown(in Guid key, in Guid iid, out IntPtr value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int SetItem(in Guid key, IntPtr value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int DeleteItem(in Guid key);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int DeleteAllItems();

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int SetUINT32(in Guid key, uint value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int SetUINT64(in Guid key, ulong value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int SetDouble(in Guid key, double value);

	/// <summary>
	/// The string is marshalled as a null-terminated UTF-16 pointer, and only for the duration of
	/// the call.
	/// </summary>
	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int SetBlob(in Guid key, IntPtr buffer, uint size);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int SetUnknown(in Guid key, IntPtr value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int LockStore();

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int UnlockStore();

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetCount(out uint count);

	/// <summary>
	/// The index selects an item, and key receives its key Guid. value is passed as a raw
	/// pointer, so the caller owns whatever memory it points to.
	/// </summary>
	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int GetItemByIndex(uint index, out Guid key, IntPtr value);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int CopyAllItems(IntPtr destination);
}
