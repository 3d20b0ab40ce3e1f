/*
 * Reinterprets memory as another type without copying or bounds checks, through Unsafe and
 * MemoryMarshal.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bindings
{
    internal sealed class UnsafeSpanHelpers
    {
        internal static ReadOnlySpan<T1> AsReadOnlySpan<T0, T1>(in T0 buffer, int a)
        {
            // Length a counts T1 elements from buffer's address, so T0 must hold at least that
            // many.
            return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<T0, T1>(ref Unsafe.AsRef(in buffer)), a);
        }

        internal static ref T1 GetRefAtOffset<T0, T1>(ref T0 a, int b)
        {
            // Offset b is in T1 elements, not bytes.
            return ref Unsafe.Add(ref Unsafe.As<T0, T1>(ref a), b);
        }
    }
}
