/*
 * Connection states, separating authorization blocks from faults and reconnecting.
 */
namespace EvvaRia.Printing;

public enum PrinterConnectionState
{
    Connected, Reconnecting, AuthorizationBlocked, Faulted
}
