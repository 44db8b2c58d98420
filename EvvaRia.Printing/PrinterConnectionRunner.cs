/*
 * Turns repeated polls into connection statuses, reporting each only when it differs from the
 * last. RunAsync publishes Connected with each poll outcome and then waits for a time set by that
 * outcome. Failures become AuthorizationBlocked, Reconnecting or Faulted, followed by a 30-second
 * wait. Cancellation ends the loop, and WaitForStopAsync maps that end to true or false.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvvaRia.Printing;

public sealed record PrinterConnectionStatus(
    PrinterConnectionState State,
    PrintPollOutcome? Outcome = null);

public static class PrinterConnectionRunner
{
    public static async Task RunAsync(
        Func<CancellationToken, Task<PrintPollOutcome>> poll,
        Action<PrinterConnectionStatus> report,
        CancellationToken token,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // Callers can swap in their own wait; the default Task.Delay throws once the token is
        // cancelled, which ends the loop.
        delay ??= static (interval, ct) => Task.Delay(interval, ct);
        PrinterConnectionStatus? lastStatus = null;

        void Publish(PrinterConnectionStatus update)
        {
            // Record equality compares State and Outcome, so two Connected/Idle polls in a row are
            // reported once.
            if (update == lastStatus) return;
            lastStatus = update;
            report(update);
        }

        // Starts as Reconnecting until the first poll succeeds.
        Publish(new PrinterConnectionStatus(PrinterConnectionState.Reconnecting));

        while (!token.IsCancellationRequested)
        {
            Task<PrintPollOutcome> polling;
            // This catch only sees exceptions thrown synchronously by poll before it returns a
            // task; unexpected ones leave RunAsync.
            try
            {
                polling = poll(token);
            }
            catch (Exception error) when (IsExpectedFailure(error))
            {
                Publish(new PrinterConnectionStatus(PrinterConnectionState.Reconnecting));
                await delay(TimeSpan.FromSeconds(30), token);
                continue;
            }

            // If the token is already cancelled when a failure arrives, the catch filter declines
            // and the exception leaves RunAsync.
            try
            {
                var outcome = await polling;
                // Every answered poll is connected; the outcome tells the window what to show.
                Publish(new PrinterConnectionStatus(PrinterConnectionState.Connected, outcome));

                // Submitted polls again at once to drain queued work; Idle waits 4 seconds;
                // anything else waits 30.
                var interval = outcome switch
                {
                    PrintPollOutcome.Idle => TimeSpan.FromSeconds(4),
                    PrintPollOutcome.Submitted => TimeSpan.Zero,
                    _ => TimeSpan.FromSeconds(30),
                };
                // Submitted gives zero, so the wait is skipped and the next poll starts at once.
                if (interval > TimeSpan.Zero) await delay(interval, token);
            }
            catch (Exception error) when (!token.IsCancellationRequested)
            {
                // A 401 or 403 means the pairing is no longer allowed; retryable transport errors
                // show Reconnecting; anything else asks the user for attention.
                Publish(new PrinterConnectionStatus(
                    error is PrintTransportException { StatusCode: 401 or 403 }
                        ? PrinterConnectionState.AuthorizationBlocked
                        : IsTemporaryTransportFailure(error)
                        ? PrinterConnectionState.Reconnecting
                        : PrinterConnectionState.Faulted));
                // For example, a 503 maps to Reconnecting, a 404 to Faulted and a 403 to
                // AuthorizationBlocked, each followed by this wait.
                await delay(TimeSpan.FromSeconds(30), token);
            }
        }
    }

    /// <summary>
    /// Returns true when the worker is null, finishes, or is cancelled through stoppingToken. Other
    /// expected failures give false, and any other exception propagates.
    /// </summary>
    public static async Task<bool> WaitForStopAsync(
        Task? worker,
        CancellationToken stoppingToken)
    {
        try
        {
            if (worker is not null) await worker;
            return true;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return true;
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Decides which exceptions RunAsync tolerates from a synchronous poll failure and which
    /// WaitForStopAsync turns into false.
    /// </summary>
    public static bool IsExpectedFailure(Exception error) =>
        error is PrintTransportException
            or IOException
            or CryptographicException
            or JsonException
            or HttpRequestException
            or OperationCanceledException
            or InvalidOperationException
            or ArgumentException
            or UnauthorizedAccessException
            or SecurityException
            or Win32Exception;

    /// <summary>
    /// Because and binds tighter than or, the status test means 500 to 599, 429 or 408.
    /// TaskCanceledException also matches, as an OperationCanceledException.
    /// </summary>
    public static bool IsTemporaryTransportFailure(Exception error) => error switch
    {
        PrintTransportException { StatusCode: >= 500 and <= 599 or 429 or 408 } => true,
        HttpRequestException or IOException or JsonException or OperationCanceledException => true,
        _ => false,
    };
}
