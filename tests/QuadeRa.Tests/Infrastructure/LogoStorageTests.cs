/*
 * Imports a logo file through ILogoStorageService and checks where and how it is stored. It then
 * compares PDFs produced by IInvoicePdfService before and after the company profile points at the
 * logo. PdfPig reads the generated files back and looks for images on the first page.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using UglyToad.PdfPig;

namespace QuadeRa.Tests.Infrastructure;

public sealed class LogoStorageTests
{
    /// <summary>A valid 1x1 RGB PNG.</summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGMwjJ8PAAH0ATB255QmAAAAAElFTkSuQmCC";

    [Fact]
    public async Task Imported_logo_is_copied_under_the_root_and_printed_on_the_issued_invoice_pdf()
    {
        using var app = await TestApp.StartAsync();
        var invoice = await app.IssuedInvoiceAsync(("Projekt logo", 1m, 1200m));
        // The upper-case ".PNG" extension checks that the stored copy gets a lower-case extension.
        var picked = Path.Combine(app.Root, "wybrane-logo.PNG");
        await File.WriteAllBytesAsync(picked, Convert.FromBase64String(Png));

        var logoPath = await app.RunAsync<ILogoStorageService, string?>(x => x.ImportLogoAsync(picked));
        Assert.NotNull(logoPath);
        // The returned path is relative, resolved against app.Root, so it stays valid if the data
        // folder moves.
        Assert.False(Path.IsPathRooted(logoPath));
        Assert.Equal((".png", "Assets"), (Path.GetExtension(logoPath), Path.GetDirectoryName(logoPath)));
        // The copy is byte-for-byte identical to the picked file.
        Assert.Equal(File.ReadAllBytes(picked), File.ReadAllBytes(Path.Combine(app.Root, logoPath)));
        // A path to a file that does not exist imports nothing and returns null.
        Assert.Null(await app.RunAsync<ILogoStorageService, string?>(x => x.ImportLogoAsync(Path.Combine(app.Root, "brak.png"))));

        var withoutLogo = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateSampleAsync(Path.Combine(app.Root, "bez-logo.pdf")));
        // Before the profile has a logo, the sample PDF's first page holds no images.
        using (var sample = PdfDocument.Open(withoutLogo.FilePath)) Assert.Empty(sample.GetPage(1).GetImages());

        await app.RunAsync<IConfigurationService>(async config =>
        {
            var profile = (await config.GetCompanyProfileAsync())!;
            // The relative path from the import is what the profile stores.
            profile.LogoPath = logoPath;
            await config.SaveCompanyProfileAsync(profile);
        });
        var pdf = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(invoice.Id));
        using var document = PdfDocument.Open(pdf.FilePath);
        Assert.NotEmpty(document.GetPage(1).GetImages());
    }
}
