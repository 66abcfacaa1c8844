/*
 * Creates a Windows .lnk shortcut through the Shell's ShellLink COM object. Create initializes COM
 * on the calling thread as a single-threaded apartment and creates the object through its
 * IShellLinkW interface. It then sets the target path and any non-empty working directory,
 * description and icon. Finally it obtains IPersistFile and saves to lnkPath, reporting success as
 * a bool. The finally block releases each pointer that was obtained and uninitializes COM only
 * when this call initialized it.
 */
using System.Runtime.InteropServices;

namespace Aldeto;

internal static partial class Shortcut
{
    // {00021401-0000-0000-C000-000000000046}
    private static readonly Guid CLSID_ShellLink =
        new("00021401-0000-0000-C000-000000000046");
    // {000214F9-0000-0000-C000-000000000046}
    private static readonly Guid IID_IShellLinkW =
        new("000214F9-0000-0000-C000-000000000046");
    // {0000010B-0000-0000-C000-000000000046}
    private static readonly Guid IID_IPersistFile =
        new("0000010B-0000-0000-C000-000000000046");

    /// <summary>
    /// CLSCTX_INPROC_SERVER loads the object into this process, and COINIT_APARTMENTTHREADED asks
    /// for a single-threaded apartment.
    /// </summary>
    private const uint CLSCTX_INPROC_SERVER = 1;
    private const uint COINIT_APARTMENTTHREADED = 2;

    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint pvReserved, uint dwCoInit);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();
    [DllImport("ole32.dll")] private static extern int CoCreateInstance(
        in Guid rclsid, nint pUnkOuter, uint dwClsContext, in Guid riid, out nint ppv);

    // Reads entry `index` of a COM object's vtable.
    private static unsafe nint Slot(nint obj, int index)
        => ((nint*)*(nint*)obj)[index];

    private const int RPC_E_CHANGED_MODE = unchecked((int)0x80010106);

    // All interop failures return false rather than throwing.
    public static bool Create(string lnkPath, string targetExe,
                              string workingDir, string description,
                              string iconPath, int iconIndex)
    {
        int hr = CoInitializeEx(default, COINIT_APARTMENTTHREADED);
        // S_OK (0) and S_FALSE (1) both count as an initialization that must be paired with
        // CoUninitialize.
        bool init = hr == 0 || hr == 1; // S_FALSE already counted once
        // RPC_E_CHANGED_MODE means the thread is already in another apartment mode. COM still
        // works then, so creation goes on without uninitializing later, while any other failure
        // aborts.
        if (hr < 0 && hr != RPC_E_CHANGED_MODE) return false;

        nint link = default, persist = default;
        try
        {
            hr = CoCreateInstance(in CLSID_ShellLink, default, CLSCTX_INPROC_SERVER,
                                  in IID_IShellLinkW, out link);
            if (hr < 0 || link == default) return false;

            // Only a failing SetPath is fatal, and the results of the optional setters are
            // ignored. A null optional string throws on .Length, and the catch turns that into
            // false.
            if (SetPath(link, targetExe) < 0) return false;

            if (workingDir.Length > 0)
                SetWorkingDirectory(link, workingDir);
            if (description.Length > 0)
                SetDescription(link, description);
            if (iconPath.Length > 0)
                SetIconLocation(link, iconPath, iconIndex);

            hr = QueryInterface(link, in IID_IPersistFile, out persist);
            if (hr < 0 || persist == default) return false;

            // IPersistFile::Save: (this, pszFileName, fRemember)
            return Save(persist, lnkPath, 1) >= 0;
        }
        catch { return false; }
        finally
        {
            // Releases the pointers in reverse order of acquisition, skipping any that were never
            // set.
            if (persist != default) Release(persist);
            if (link != default) Release(link);
            if (init) CoUninitialize();
        }
    }
}
