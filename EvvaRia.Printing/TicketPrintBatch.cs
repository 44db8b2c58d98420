/*
 * Validates the arguments, then calls the callback once per page with a zero-based index and a
 * title; a three-page job gets indexes 0, 1, 2 and titles ending 1/3, 2/3, 3/3.
 */
namespace EvvaRia.Printing;

public static class TicketPrintBatch
{
    public static void Submit(Guid jobId, int pageCount, Action<int, string> submitTicket)
    {
        ArgumentOutOfRangeException.ThrowIfEqual(jobId, Guid.Empty);
        ArgumentOutOfRangeException.ThrowIfLessThan(pageCount, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pageCount, PrintContract.MaximumPages);
        ArgumentNullException.ThrowIfNull(submitTicket);
        for (var page = 0; page < pageCount; ++page)
            submitTicket(page, $"EvvaRia {jobId:N} {page + 1}/{pageCount}");
    }
}
