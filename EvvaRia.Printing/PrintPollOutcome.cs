/*
 * Results one poll for print work can end in.
 */
namespace EvvaRia.Printing;

public enum PrintPollOutcome
{
    Idle, Busy, PrinterUnavailable, Submitted, Unknown, NotSubmitted
}
