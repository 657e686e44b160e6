using System.Runtime.InteropServices;

namespace lorneNix;

/// <summary>SHFileOperation's request: what to copy, move or delete, where to, and how.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct SHFILEOPSTRUCT
{
    public nint hwnd;
    public uint wFunc;
    public string pFrom;
    public string pTo;
    public ushort fFlags;
    public bool fAnyOperationsAborted;
    public nint hNameMappings;
    public string lpszProgressTitle;
}

/// <summary>One resource of the network as WNetOpenEnum and WNetEnumResource see it.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
internal struct NETRESOURCE
{
    public int dwScope, dwType, dwDisplayType, dwUsage;
    public string lpLocalName, lpRemoteName, lpComment, lpProvider;
}

/// <summary>DEV_BROADCAST_HANDLE: a device notification about one open handle.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DevBroadcastHandle
{
    public int Size;
    public int DeviceType;
    public int Reserved;
    public nint Handle;
    public nint Notify;
    public Guid EventGuid;
    public int NameOffset;
    public byte Data;
}
