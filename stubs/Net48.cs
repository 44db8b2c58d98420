// Stand-in for the .NET APIs that net48 lacks and Polyfill does not give; compiled into every
// project by Directory.Build.props.

/// <summary>
/// Stands in for .NET's SocketsHttpHandler: the framework's handler, with ConnectTimeout kept for
/// its callers. The client's Timeout still bounds a connect.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;
}

internal static class Net48Extensions
{
    extension(Task)
    {
        /// <summary>Stands in for .NET 8's Task.Delay with a TimeProvider.</summary>
        public static Task Delay(TimeSpan delay, TimeProvider timeProvider, CancellationToken cancellationToken) =>
            timeProvider.Delay(delay, cancellationToken);
    }

    extension(Path)
    {
        /// <summary>Stands in for Path.IsPathFullyQualified: a drive or UNC path on Windows, a leading '/' elsewhere.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '\\'
            ? (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/')
                || path.StartsWith(@"\\", StringComparison.Ordinal)
            : path.StartsWith("/", StringComparison.Ordinal);
    }
}
