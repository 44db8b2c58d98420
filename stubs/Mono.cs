// Stand-ins for the Windows behaviour that Mono lacks, compiled into the PrintHelper only. They sit
// in the program's own namespace, so its code finds them before the framework's names.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace EvvaRia.PrintHelper;

internal static class MonoEnvironment
{
    extension(Environment)
    {
        /// <summary>
        /// Stands in for Environment.ProcessPath, which under Mono names the mono binary: the
        /// program's own file.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}

/// <summary>
/// Stands in for WindowsIdentity, whose User Mono does not implement: the Unix user's SID
/// S-1-22-1-uid, taken from Mono's token, which is the uid.
/// </summary>
internal sealed class WindowsIdentity : IDisposable
{
    private WindowsIdentity(SecurityIdentifier user) => User = user;

    public SecurityIdentifier? User { get; }

    public static WindowsIdentity GetCurrent()
    {
        using var mono = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new(new SecurityIdentifier("S-1-22-1-" + mono.Token.ToInt64()));
    }

    public void Dispose() { }
}

/// <summary>
/// Stands in for a named Mutex, which Mono keeps inside one process: an exclusive flock on a lock
/// file named after the mutex in the temp folder, held until disposed.
/// </summary>
internal sealed class Mutex : IDisposable
{
    private const int ReadWriteCreate = 0x42; // O_RDWR | O_CREAT
    private const int ExclusiveNonBlocking = 6; // LOCK_EX | LOCK_NB
    private int descriptor;

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        descriptor = open(Path.Combine(Path.GetTempPath(), name), ReadWriteCreate, 0x180);
        if (descriptor < 0) throw new IOException("Het vergrendelbestand van de printerhelper kon niet worden geopend.");
        createdNew = flock(descriptor, ExclusiveNonBlocking) == 0;
        if (!createdNew) Dispose();
    }

    public void Dispose()
    {
        if (descriptor >= 0) close(descriptor);
        descriptor = -1;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags, int mode);

    [DllImport("libc")]
    private static extern int flock(int descriptor, int operation);

    [DllImport("libc")]
    private static extern int close(int descriptor);
}
