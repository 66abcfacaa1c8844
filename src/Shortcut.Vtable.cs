/*
 * Invokes COM methods on raw interface pointers: each wrapper takes the function pointer that Slot
 * returns for a fixed vtable index and calls it with stdcall, passing the object pointer first, as
 * every COM method expects. Strings are pinned with fixed only for the length of the call. Each
 * wrapper hands back the raw HRESULT, or the new reference count from Release, and leaves any
 * checking to its caller.
 */
namespace Aldeto;

// IShellLinkW and IPersistFile methods, called through their vtable slots.
internal static partial class Shortcut
{
    private static unsafe int CallStr(nint obj, int slot, string value)
    {
        fixed (char* p = value)
            return ((delegate* unmanaged[Stdcall]<nint, char*, int>)Slot(obj, slot))(obj, p);
    }

    // IShellLinkW: SetDescription 7, SetWorkingDirectory 9, SetIconLocation 17, SetPath 20.
    private static int SetPath(nint link, string path) => CallStr(link, 20, path);
    private static int SetWorkingDirectory(nint link, string dir) => CallStr(link, 9, dir);
    private static int SetDescription(nint link, string text) => CallStr(link, 7, text);

    private static unsafe int SetIconLocation(nint link, string path, int index)
    {
        fixed (char* p = path)
            return ((delegate* unmanaged[Stdcall]<nint, char*, int, int>)Slot(link, 17))(link, p, index);
    }

    // IUnknown: QueryInterface 0, Release 2.
    private static unsafe int QueryInterface(nint obj, in Guid iid, out nint ppv)
    {
        nint result = default;
        fixed (Guid* g = &iid)
        {
            // The callee writes into the local result, which stays zero if it writes nothing, and
            // ppv is assigned only after the call returns.
            int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Slot(obj, 0))(obj, g, &result);
            ppv = result;
            return hr;
        }
    }

    private static unsafe uint Release(nint obj) => ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(obj, 2))(obj);

    // IPersistFile::Save is slot 6.
    private static unsafe int Save(nint persist, string path, int remember)
    {
        fixed (char* p = path)
            return ((delegate* unmanaged[Stdcall]<nint, char*, int, int>)Slot(persist, 6))(persist, p, remember);
    }
}
