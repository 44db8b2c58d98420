/*
 * Chooses whether the helper works with the test or the production setup.
 */
namespace EvvaRia.Printing.Windows;

public enum PrinterEnvironment
{
    Test,
    Production
}
