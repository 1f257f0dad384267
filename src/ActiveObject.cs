using System.Runtime.InteropServices;

namespace Lornenex;

/// <summary>
/// Finds an already-running COM server. A server registered in the Running Object Table
/// can be attached to with GetActiveObject without launching a second instance.
/// </summary>
internal static class ActiveObject
{
    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, so an unknown ProgID throws
    /// instead of returning an empty GUID.
    /// </summary>
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        ref Guid clsid,
        nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object instance);

    public static object Get(string progId)
    {
        CLSIDFromProgID(progId, out var clsid);
        // Throws when no instance of that server is registered as running; callers must catch that
        // rather than expect null.
        GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
        return instance;
    }
}
