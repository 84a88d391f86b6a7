// Stand-in for the native MSVC std::string routines of the mixed-mode CalbeZo (Tidy releases the buffer, Assign assigns a
// substring), compiled into CalbeZo. NativeVector is the 24-byte MSVC std::string: a 16-byte buffer (or a heap
// pointer when capacity >= 16), the size at offset 16 and the capacity at offset 20. Heap memory is Marshal's.
using System;
using System.Runtime.InteropServices;
using NativeCpp;

internal static unsafe class Module1
{
    const uint BufferSize = 16;

    static byte* Chars(NativeVector* s)
    {
        return Capacity(s) >= BufferSize ? *(byte**)s : (byte*)s;
    }

    static ref uint Size(NativeVector* s) { return ref *(uint*)((byte*)s + 16); }

    static ref uint Capacity(NativeVector* s) { return ref *(uint*)((byte*)s + 20); }

    /// <summary>Releases the heap buffer when the string was built, leaving an empty string of capacity 15.</summary>
    public static void Tidy(NativeVector* s, bool built, uint newSize)
    {
        if (built && Capacity(s) >= BufferSize)
            Marshal.FreeHGlobal((IntPtr)(*(byte**)s));
        Capacity(s) = BufferSize - 1;
        Size(s) = newSize;
        ((byte*)s)[newSize] = 0;
    }

    /// <summary>Assigns count chars (clipped to what src holds) of src from offset to dest.</summary>
    public static void Assign(NativeVector* dest, NativeVector* src, uint offset, uint count)
    {
        uint size = Size(src);
        if (offset > size) throw new ArgumentOutOfRangeException("offset");
        uint n = Math.Min(count, size - offset);
        byte* to = (byte*)dest;
        // Always allocates anew here; MSVC std::string reuses dest's buffer when its capacity
        // already fits.
        if (n >= BufferSize)
        {
            to = (byte*)Marshal.AllocHGlobal((int)n + 1);
            *(byte**)dest = to;
            Capacity(dest) = n;
        }
        Buffer.MemoryCopy(Chars(src) + offset, to, n + 1, n);
        to[n] = 0;
        Size(dest) = n;
    }
}
