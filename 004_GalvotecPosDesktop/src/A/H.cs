using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace A;

/// <summary>
/// This is a COM interface bound by vtable slot, not by name. The declaration order of the members
/// must match the native slot order exactly. Reordering, inserting or removing a member shifts
/// every later call onto a different native method. The repeated names A, a and B are only C#
/// overloads, and the order is what binds them.
/// </summary>
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface H
{
	/// <summary>
	/// With PreserveSig the native HRESULT comes back as the int result, and a failure does not
	/// throw. Callers must check for negative values themselves.
	/// </summary>
	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, IntPtr p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, out int p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, IntPtr p1, out int p2);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(IntPtr p0, int p1, out int p2);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, out uint p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, out ulong p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, out double p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int a(in Guid key, out uint p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, IntPtr p1, uint p2, out uint p3);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, out IntPtr p1, out uint p2);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int B(in Guid key, out uint p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int a(in Guid key, IntPtr p1, uint p2, out uint p3);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int a(in Guid key, out IntPtr p1, out uint p2);

	/// <summary>
	/// The second Guid is an interface id, and the object comes back as a raw IntPtr. The caller
	/// then holds that reference and must release it.
	/// </summary>
	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, in Guid iid, out IntPtr p2);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int a(in Guid key, IntPtr p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A();

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, uint p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, ulong p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, double p1);

	/// <summary>
	/// The string is marshalled as a null-terminated UTF-16 pointer, and only for the duration of
	/// the call.
	/// </summary>
	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(in Guid key, IntPtr p1, uint p2);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int B(in Guid key, IntPtr p1);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int a();

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int B();

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(out uint p0);

	/// <summary>
	/// The index in p0 selects an item, and p1 receives its key Guid. p2 is passed as a raw
	/// pointer, so the caller owns whatever memory it points to.
	/// </summary>
	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(uint p0, out Guid p1, IntPtr p2);

	[PreserveSig]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int A(IntPtr p0);
}
