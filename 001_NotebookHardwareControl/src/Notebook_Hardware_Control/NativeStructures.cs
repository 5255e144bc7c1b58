/*
 * Declares byte-packed sequential structs for native interop: Header holds an int Id followed by a
 * Payload of two ints and a Tag, sixteen bytes in all.
 */
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct IntPair
    {
        public int First;
        public int Second;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Header
    {
        public int Id;
        public Payload Body;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Payload
    {
        public IntPair Pair;
        public int Tag;
    }
}
