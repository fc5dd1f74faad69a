/*
 * Declares a COM dispatch interface for a shortcut object. It exposes the read-only FullName, a
 * readable and writable Description and TargetPath, and Save. Calls are late-bound through
 * IDispatch, so each DispId must match the dispatch id the COM object uses for that member.
 * Strings cross the boundary as BSTRs.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary {

  [ComImport]
  [DefaultMember("FullName")]
  [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IWshShortcut {
    /// <summary>
    /// FullName carries dispatch id 0, matching DefaultMember, so it is the object's default
    /// property.
    /// </summary>
    [DispId(0)]
    string FullName {
      [DispId(0)]
      [MethodImpl(MethodImplOptions.InternalCall)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
    }

    [DispId(1001)]
    string Description {
      [DispId(1001)]
      [MethodImpl(MethodImplOptions.InternalCall)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
      [DispId(1001)]
      [MethodImpl(MethodImplOptions.InternalCall)]
      [param: In]
      [param: MarshalAs(UnmanagedType.BStr)]
      set;
    }

    [DispId(1005)]
    string TargetPath {
      [DispId(1005)]
      [MethodImpl(MethodImplOptions.InternalCall)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
      [DispId(1005)]
      [MethodImpl(MethodImplOptions.InternalCall)]
      [param: In]
      [param: MarshalAs(UnmanagedType.BStr)]
      set;
    }

    [DispId(2001)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    void Save();
  }
}
