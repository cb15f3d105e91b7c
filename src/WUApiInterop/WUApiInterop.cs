/*
 * Declares COM interfaces for the Windows Update Agent so managed code can read the update
 * history. An UpdateSession creates an IUpdateSearcher, whose GetTotalHistoryCount and
 * QueryHistory yield a collection of IUpdateHistoryEntry objects, each exposing its Title. The
 * TypeIdentifier attributes mark these as embedded interop types, which the runtime matches to the
 * COM types by GUID. Each interface declares only a few members of its COM counterpart.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiInterop
{
[Guid("A7F04F3C-A290-435B-AADF-A116C3357A5C")]
[TypeIdentifier]
[DefaultMember("Item")]
[ComImport]
public interface IUpdateHistoryEntryCollection : IEnumerable
  {
    /// <summary>
    /// DispId -4 is the standard DISPID_NEWENUM. The custom marshaler wraps the COM enumerator that
    /// comes back as an IEnumerator, so the collection can be walked with foreach.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [DispId(-4)]
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    new IEnumerator GetEnumerator();
  }
  
[Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA")]
[TypeIdentifier]
[ComImport]
public interface IUpdateSearcher
  {
    /// <summary>
    /// Returns Count entries starting at the zero-based startIndex.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [DispId(1610743819)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IUpdateHistoryEntryCollection QueryHistory([In] int startIndex, [In] int Count);

    /// <summary>
    /// Gives the bound for QueryHistory: with a total of 40, QueryHistory(0, 40) covers the whole
    /// history.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [DispId(1610743822)]
    int GetTotalHistoryCount();
  }
 
[Guid("BE56A644-AF0E-4E0E-A311-C1D8E695CBFF")]
[TypeIdentifier]
[ComImport]
public interface IUpdateHistoryEntry
  {
    [DispId(1610743814)]
    string Title { [DispId(1610743814), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; }
  }

[Guid("816858A4-260D-4260-933A-2585F1ABC76B")]
[TypeIdentifier]
[ComImport]
public interface IUpdateSession
  {
    /// <summary>
    /// The five accessors ahead of it (ClientApplicationID, ReadOnly, WebProxy) are not used.
    /// </summary>
    void _VtblGap1_5();

    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [DispId(1610743811)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IUpdateSearcher CreateUpdateSearcher();
  }

/// <summary>
/// The coclass interface of Microsoft.Update.Session (CLSID 4CB43D7F-7EEE-4906-8698-60DA1C38F2FE).
/// </summary>
[Guid("816858A4-260D-4260-933A-2585F1ABC76B")]
[CoClass(typeof(object))]
[TypeIdentifier]
[ComImport]
public interface UpdateSession : IUpdateSession
  {
  }
}
