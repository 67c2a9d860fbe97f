/*
 * Declares a COM enumerator over setup instances: Next fills a caller-allocated array, Skip and
 * Reset move the cursor, and Clone copies it.
 */
using System;
using System.Runtime.InteropServices;

// Interop for Visual Studio Setup Configuration API.

namespace VisualStudioConfiguration
{
    /// <summary>
    /// Member order sets the vtable slots, so reordering these methods breaks calls.
    /// </summary>
    [ComImport]
    [Guid("6380BCFF-41D3-4B2E-8B2E-BF8A6810C848")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumSetupInstances
    {
        /// <summary>
        /// pceltFetched below celt means the enumeration has ended.
        /// </summary>
        void Next([In, MarshalAs(UnmanagedType.U4)] Int32 celt, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Interface)] ISetupInstance[] rgelt, [MarshalAs(UnmanagedType.U4)] out Int32 pceltFetched);
        void Skip([In, MarshalAs(UnmanagedType.U4)] Int32 celt);
        void Reset();

        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumSetupInstances Clone();
    }
}
