/*
 * Tests the Windows PDF ticket printer. Preparation checks the page count and the page height,
 * TicketPrintCompletion decides from PrintDocument events whether one page was sent whole, and
 * TicketPrintBatch names the print job of each page. SpoolRun raises the print-page and end-print
 * events itself, so the completion rules are tested without a printer.
 */
using System.Drawing;
using System.Drawing.Printing;
using EvvaRia.Printing.Windows;

namespace EvvaRia.Printing.Tests;

public class TicketPrinterTests
{
    [Fact]
    public async Task Prepare_renders_one_bitmap_a_page_and_refuses_a_wrong_page_count_or_height()
    {
        var printer = new WindowsPdfTicketPrinter();
        using (await printer.PrepareAsync(TestPdf.Create(2), 2, CancellationToken.None)) { }

        await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrepareAsync(TestPdf.Create(2), 3, CancellationToken.None));
        // Pages of 100 mm and 700 mm are refused while the default 200 mm passes, so preparation
        // keeps the height within a range.
        await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrepareAsync(TestPdf.Create(1, heightMillimeters: 100), 1, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrepareAsync(TestPdf.Create(1, heightMillimeters: 700), 1, CancellationToken.None));
    }

    private sealed class SpoolRun : PrintDocument
    {
        public PrintPageEventArgs Page(Action<PrintPageEventArgs>? change = null)
        {
            // No graphics or bounds are given; the test drives only the event flags.
            var page = new PrintPageEventArgs(null, Rectangle.Empty, Rectangle.Empty, null);
            change?.Invoke(page);
            OnPrintPage(page);
            return page;
        }

        public void End() => OnEndPrint(new PrintEventArgs());
    }

    private static bool Completed(Action<SpoolRun> spool)
    {
        using var document = new SpoolRun();
        using var completion = new TicketPrintCompletion(document);
        spool(document);
        try { completion.RequireCompletedSubmission(); return true; }
        catch (InvalidOperationException) { return false; }
    }

    [Fact]
    public void Only_one_whole_page_and_its_end_count_as_submitted()
    {
        // Only a single page without Cancel or HasMorePages, followed by the end event, counts as
        // submitted; a second page or a missing end does not.
        Assert.True(Completed(run => { run.Page(); run.End(); }));
        Assert.False(Completed(run => { run.Page(page => page.Cancel = true); run.End(); }));
        Assert.False(Completed(run => { run.Page(page => page.HasMorePages = true); run.End(); }));
        Assert.False(Completed(run => { run.Page(); run.Page(); run.End(); }));
        Assert.False(Completed(run => run.Page()));
    }

    [Fact]
    public void Every_page_of_a_batch_gets_its_own_numbered_name()
    {
        var jobId = Guid.NewGuid();
        var names = new List<string>();
        TicketPrintBatch.Submit(jobId, 2, (page, name) => names.Add($"{page}:{name}"));
        // The callback gets pages numbered from 0, while the name counts from 1 and puts the total
        // after the slash.
        Assert.Equal([$"0:EvvaRia {jobId:N} 1/2", $"1:EvvaRia {jobId:N} 2/2"], names);
        Assert.Throws<ArgumentOutOfRangeException>(() => TicketPrintBatch.Submit(jobId, PrintContract.MaximumPages + 1, (_, _) => { }));
    }
}
