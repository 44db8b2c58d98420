/*
 * Subscribes to a PrintDocument's page-settings, page and end events on construction and counts
 * them, so that after printing RequireCompletedSubmission can throw unless the run looked
 * complete. Dispose detaches the handlers. Counts are never reset, so a second print run on the
 * same instance fails the check.
 */
using System.Drawing.Printing;

namespace EvvaRia.Printing.Windows;

/// <summary>Observes one complete spool attempt and proves exactly one page was delivered to the spooler.</summary>
public sealed class TicketPrintCompletion : IDisposable
{
    private readonly PrintDocument document;
    private int pages;
    private int endings;
    private PrintPageEventArgs? page;
    private PrintEventArgs? end;
    private bool canceledPageSettings;

    public TicketPrintCompletion(PrintDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        this.document = document;
        document.QueryPageSettings += ObservePageSettings;
        document.PrintPage += ObservePage;
        document.EndPrint += ObserveEnd;
    }

    public void RequireCompletedSubmission()
    {
        // Requires exactly one page event and one end event, no cancel in any page-settings query,
        // and a page that was neither canceled nor asking for more pages; any deviation is treated
        // as uncertain.
        if (pages != 1 || endings != 1 || page is null || end is null || canceledPageSettings ||
            page.Cancel || page.HasMorePages || end.Cancel)
        {
            throw new InvalidOperationException("Windows heeft de ticketpagina niet volledig verwerkt. De afdruk is onzeker; controleer de bonprinter voordat je bewust opnieuw afdrukt.");
        }
    }

    /// <summary>
    /// OR-ed so that one canceled query stays recorded even if later queries are not canceled.
    /// </summary>
    private void ObservePageSettings(object sender, QueryPageSettingsEventArgs args) => canceledPageSettings |= args.Cancel;
    private void ObservePage(object sender, PrintPageEventArgs args) { pages++; page = args; }
    private void ObserveEnd(object sender, PrintEventArgs args) { endings++; end = args; }
    public void Dispose()
    {
        document.QueryPageSettings -= ObservePageSettings;
        document.PrintPage -= ObservePage;
        document.EndPrint -= ObserveEnd;
    }
}
