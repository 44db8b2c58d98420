namespace EvvaRia.Printing;

/// <summary>
/// The tickets that ILocalTicketPrinter.PrepareAsync rendered; disposing releases them.
/// </summary>
public interface IPreparedTickets : IDisposable
{
}
