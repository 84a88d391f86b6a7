/*
 * A 24-byte native value used only through pointers; CopyFrom clears two ints at offsets 16 and
 * 20, tidies, then assigns the source, and Release tidies it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NativeCpp
{
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    [UnsafeValueType]
    public struct NativeVector
    {
      unsafe public static void CopyFrom(NativeVector* destination, NativeVector* source)
      {
        *(int*)((byte*)destination + 16) = 0;
        *(int*)((byte*)destination + 20) = 0;
        Module1.Tidy(destination, false, 0u);
        Module1.Assign(destination, source, 0u, uint.MaxValue);
      }

      unsafe public static void Release(NativeVector* vector)
      {        
        Module1.Tidy(vector, true, 0u);
      }
    }
}
