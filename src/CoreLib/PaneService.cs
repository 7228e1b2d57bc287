/*
 * Unsafe struct of raw pointers, an IntPtr handle and integers; copying it duplicates the
 * pointers, not the memory they reference.
 */
using System;

namespace CoreLib
{
    public unsafe struct PaneService
    {
        public void* reasonEnabled;
        public uint flags;
        public ClientDesigner* designer;
        public int count;
        public IntPtr handle;
        public int previousAddress;
        public int dataMap;
    }
}
