/*
 * Shares an existing PDF through the Windows share UI for a window. It checks the path and handle,
 * then opens the file as a StorageFile. A one-time DataRequested handler supplies the title and
 * file. The method returns once the share UI is opened, without waiting for the user.
 */
using System;
using QuadeRa.Application.Invoices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using WinRT;
using WinRT.Interop;

namespace RenveDex;

public sealed class WinUiInvoiceShareService : IInvoiceShareService
{
    public async Task SharePdfAsync(
        string pdfPath,
        string title,
        IntPtr ownerHwnd,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(pdfPath))
        {
            throw new FileNotFoundException("Nie znaleziono PDF do udostępnienia.", pdfPath);
        }

        if (ownerHwnd == IntPtr.Zero)
        {
            throw new InvalidOperationException("Brak uchwytu okna dla udostępniania.");
        }

        var file = await StorageFile
            .GetFileFromPathAsync(pdfPath)
            .AsTask(cancellationToken);

        var manager = DesktopInterop.GetDataTransferManagerForWindow(ownerHwnd);

        // Starts as null so the lambda can refer to itself and unsubscribe after its first call.
        TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
        handler = (sender, args) =>
        {
            args.Request.Data.Properties.Title = title;
            args.Request.Data.SetStorageItems([file]);
            sender.DataRequested -= handler!;
        };

        manager.DataRequested += handler;
        DesktopInterop.ShowShareUiForWindow(ownerHwnd);
    }
}
