/*
 * Gets the share manager for a plain window handle through raw WinRT activation.
 * GetActivationFactory turns a runtime class name into an HSTRING, asks combase for that class's
 * activation factory, and casts it to the COM interop interface. It releases the string and the
 * factory pointer on every path. Each public method fetches the factory anew. One asks it for the
 * window's DataTransferManager and wraps the returned pointer as a projected object; the other
 * opens the share UI for the same handle. The share service subscribes to DataRequested on that
 * manager before opening the UI.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT;

namespace RenveDex;

internal static class DesktopInterop
{
    /// <summary>
    /// This field is not readonly because it is passed by ref to GetForWindow, and C# does not
    /// allow a readonly field to be passed by ref outside a constructor.
    /// </summary>
    private static Guid DataTransferManagerGuid =
        new("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
        int length,
        out IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(
        IntPtr activatableClassId,
        ref Guid iid,
        out IntPtr factory);

    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        /// <summary>
        /// PreserveSig hands back the HRESULT for the caller to check; ShowShareUIForWindow lacks
        /// it, so a failing HRESULT from it surfaces as an exception.
        /// </summary>
        [PreserveSig]
        int GetForWindow(IntPtr appWindow, [In] ref Guid riid, out IntPtr manager);
        void ShowShareUIForWindow(IntPtr appWindow);
    }

    public static DataTransferManager GetDataTransferManagerForWindow(IntPtr hwnd)
    {
        var interop = GetActivationFactory<IDataTransferManagerInterop>(
            "Windows.ApplicationModel.DataTransfer.DataTransferManager",
            typeof(IDataTransferManagerInterop).GUID);

        Marshal.ThrowExceptionForHR(interop.GetForWindow(hwnd, ref DataTransferManagerGuid, out var abi));
        try
        {
            return MarshalInspectable<DataTransferManager>.FromAbi(abi);
        }
        finally
        {
            // Releases the reference GetForWindow returned, whether or not wrapping succeeded.
            Marshal.Release(abi);
        }
    }

    public static void ShowShareUiForWindow(IntPtr hwnd)
    {
        var interop = GetActivationFactory<IDataTransferManagerInterop>(
            "Windows.ApplicationModel.DataTransfer.DataTransferManager",
            typeof(IDataTransferManagerInterop).GUID);

        interop.ShowShareUIForWindow(hwnd);
    }

    private static T GetActivationFactory<T>(string runtimeClass, Guid iid)
    {
        // Each failing step throws through ThrowExceptionForHR. The nested finally blocks release
        // the factory pointer first, then delete the string.
        Marshal.ThrowExceptionForHR(WindowsCreateString(runtimeClass, runtimeClass.Length, out var hstring));
        try
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(hstring, ref iid, out var factory));
            try
            {
                // The cast throws InvalidCastException if the factory object does not expose T.
                return (T)Marshal.GetObjectForIUnknown(factory);
            }
            finally
            {
                Marshal.Release(factory);
            }
        }
        finally
        {
            WindowsDeleteString(hstring);
        }
    }
}
