using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using PDFtoImage;
using SkiaSharp;

namespace EvvaRia.Printing.Windows;

/// <summary>Renders each PDF page to a bitmap and hands every page to the Windows spooler as its own document.</summary>
public sealed class WindowsPdfTicketPrinter : ILocalTicketPrinter
{
    /// <summary>
    /// The receipt printers' resolution; MaximumRasterPixels is sized for 25 pages of 80 x 600 mm
    /// at it.
    /// </summary>
    private const int Dpi = 203;

    public static string[] InstalledPrinters() => PrinterSettings.InstalledPrinters.Cast<string>().ToArray();

    public bool IsAvailable(string printerName) => InstalledPrinters().Contains(printerName);

    /// <summary>
    /// Runs off the caller's thread; every page is measured before any is rendered, so an oversized
    /// job is refused without allocating its bitmaps.
    /// </summary>
    public Task<IPreparedTickets> PrepareAsync(byte[] content, int expectedPages, CancellationToken cancellationToken) =>
        Task.Run<IPreparedTickets>(() =>
        {
            // PDF page sizes are in points, 72 to the inch.
            var sizes = Conversion.GetPageSizes(content);
            if (sizes.Count != expectedPages)
                throw new InvalidOperationException("Het ticketbestand heeft niet het aangekondigde aantal pagina's.");
            if (sizes.Any(static size => size.Height / 72 * 25.4 is < PrintContract.MinimumTicketHeightMillimeters or > PrintContract.MaximumTicketHeightMillimeters))
                throw new InvalidOperationException("Een ticketpagina heeft geen geldige lengte voor de bonprinter.");
            if (sizes.Sum(static size => (long)Math.Ceiling(size.Width / 72 * Dpi) * (long)Math.Ceiling(size.Height / 72 * Dpi)) > PrintContract.MaximumRasterPixels)
                throw new InvalidOperationException("Het ticket is te groot om af te drukken.");

            var tickets = new PreparedTickets();
            try
            {
                // The pages are rendered one at a time as the loop asks for them, so the token is
                // checked between pages.
                foreach (var page in Conversion.ToImages(content, options: new(Dpi: Dpi)))
                {
                    using var rendered = page;
                    cancellationToken.ThrowIfCancellationRequested();
                    using var png = rendered.Encode(SKEncodedImageFormat.Png, 100);
                    using var decoded = new Bitmap(new MemoryStream(png.ToArray()));
                    // A copy, so the bitmap no longer reads from the stream it was decoded from.
                    var bitmap = new Bitmap(decoded);
                    bitmap.SetResolution(Dpi, Dpi);
                    tickets.Pages.Add(bitmap);
                }
                return tickets;
            }
            catch
            {
                tickets.Dispose();
                throw;
            }
        }, cancellationToken);

    public Task SubmitAsync(string printerName, Guid jobId, IPreparedTickets tickets)
    {
        var pages = ((PreparedTickets)tickets).Pages;
        TicketPrintBatch.Submit(jobId, pages.Count, (page, name) =>
        {
            var bitmap = pages[page];
            // Paper sizes count hundredths of an inch, the unit the page's graphics draw in.
            var paper = new PaperSize(name, bitmap.Width * 100 / Dpi, bitmap.Height * 100 / Dpi);
            using var document = new PrintDocument { DocumentName = name, PrintController = new StandardPrintController() };
            document.PrinterSettings.PrinterName = printerName;
            document.DefaultPageSettings.PaperSize = paper;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            document.PrintPage += (_, args) => args.Graphics!.DrawImage(bitmap, 0, 0, paper.Width, paper.Height);
            using var completion = new TicketPrintCompletion(document);
            document.Print();
            completion.RequireCompletedSubmission();
        });
        return Task.CompletedTask;
    }

    private sealed class PreparedTickets : IPreparedTickets
    {
        public List<Bitmap> Pages { get; } = [];

        public void Dispose()
        {
            foreach (var page in Pages) page.Dispose();
            Pages.Clear();
        }
    }
}
