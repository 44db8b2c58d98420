/*
 * Agent status text with an optional printer name.
 */
namespace EvvaRia.Printing;

public sealed record PrintAgentStatus(string Status, string? PrinterName);
