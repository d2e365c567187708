/*
 * Declares COM interop for the Windows shell link object. CShellLink names the coclass by its
 * CLSID, so `new CShellLink()` creates the native object, and casting that object to IShellLinkW
 * yields the interface for reading and setting a shortcut's target, arguments, working directory,
 * description and icon.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

// Windows 外壳快捷方式（ShellLink）COM 类及其 IShellLinkW 接口，方法按虚表顺序声明到 SetPath 为止
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class CShellLink
{
}

/// <summary>
/// As an IUnknown-based interface, each member is bound to a native vtable slot by its position
/// after the three IUnknown slots. Reordering, inserting or removing a member would make calls land
/// on the wrong native method.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
internal interface IShellLinkW
{
    /// <summary>
    /// Native code writes into the StringBuilder, so cch must not exceed its capacity in
    /// characters.
    /// </summary>
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
    void GetIDList(out IntPtr ppidl);
    void SetIDList(IntPtr pidl);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
    void GetHotkey(out short pwHotkey);
    void SetHotkey(short wHotkey);
    void GetShowCmd(out int piShowCmd);
    void SetShowCmd(int iShowCmd);
    /// <summary>
    /// piIcon receives the index of the icon inside the file named in pszIconPath.
    /// </summary>
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
    void Resolve(IntPtr hwnd, uint fFlags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
}
