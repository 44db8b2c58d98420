/*
 * Transport failure whose status code PrinterConnectionRunner uses to classify errors.
 */
namespace EvvaRia.Printing;

public sealed class PrintTransportException(int statusCode) : Exception(
    "De beveiligde EvvaRia-printerverbinding is niet beschikbaar. Controleer de koppeling.")
{
    public int StatusCode { get; } = statusCode;
}
