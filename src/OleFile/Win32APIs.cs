/*
 * Declares P/Invoke entry points into ole32.dll for creating and opening structured storage files.
 * Each returns an HRESULT as UInt32 and hands back the interface requested by riid as a COM object
 * in ppObjectOpen. Callers must check the result before using that object.
 */
using System;
using System.Runtime.InteropServices;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.OleFile
{
   public class Win32APIs
   {
      public Win32APIs() { }

      [DllImport("ole32.dll", EntryPoint = "StgCreateStorageEx")]
      public static extern UInt32 StgCreateStorageEx
      (
		    [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
		    int grfMode,
		    int stgfmt,
		    UInt32 grfAttrs,
		    [In] IntPtr pStgOptions,
		    [In] IntPtr reserved2,
		    [In] ref Guid riid,
		    [Out, MarshalAs(UnmanagedType.IUnknown)] out object ppObjectOpen
      );

      [DllImport("ole32.dll", EntryPoint = "StgOpenStorageEx")]
      public static extern UInt32 StgOpenStorageEx
      (
		    [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
		    int grfMode,
		    int stgfmt,
		    UInt32 grfAttrs,
		    [In] IntPtr pStgOptions,
		    [In] IntPtr reserved2,
		    [In] ref Guid riid,
		    [Out, MarshalAs(UnmanagedType.IUnknown)] out object ppObjectOpen
      );
   }
}
