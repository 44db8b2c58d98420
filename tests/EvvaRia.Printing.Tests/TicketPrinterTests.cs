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
        await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrepareAsync(TestPdf.Create(1, heightMillimeters: 100), 1, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrepareAsync(TestPdf.Create(1, heightMillimeters: 700), 1, CancellationToken.None));
    }
}
