/*
 * Keeps a per-user printer binding and an encrypted journal of print jobs on disk.
 * PrintWorkplaceCatalog owns a root directory holding a small plain JSON index that names the
 * active binding. For each binding, ProtectedPrintWorkplace keeps one DPAPI-encrypted file with
 * the local profile and a map from job id to outcome. Every read or write of that file holds an
 * in-process lock and an exclusive lock file, loads the whole state, changes it and writes it back
 * through a temporary file that replaces the original. A job must be begun with TryBeginAsync
 * before CompleteAsync records its outcome, so a job id is started only once.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;

namespace EvvaRia.Printing.Windows;

/// <summary>
/// Ties the store to one origin: a binding from a different origin is refused both on read and on
/// save, so profiles for different environments stay apart.
/// </summary>
public sealed class PrintWorkplaceCatalog
{
    private readonly string root;
    private readonly Uri origin;

    public PrintWorkplaceCatalog(string directory, Uri? requiredOrigin = null)
    {
        // Stored fully qualified so that the index path and the workplaces created here do not
        // depend on the current directory later.
        root = Path.GetFullPath(directory);
        origin = PrintContract.RequireOrigin(requiredOrigin ?? PrintContract.TestOrigin);
    }

    private string IndexFile => Path.Combine(root, "active-binding.json");

    /// <summary>
    /// Returns null when no index exists, including after DeactivateLocalBinding has renamed it.
    /// Otherwise the index is size-checked, validated and matched against the origin before a
    /// workplace is built for it.
    /// </summary>
    public ProtectedPrintWorkplace? ReadActive()
    {
        if (!File.Exists(IndexFile)) return null;
        var bytes = File.ReadAllBytes(IndexFile);
        // The index holds only the binding, so anything over 4096 bytes is treated as damaged
        // instead of being parsed.
        if (bytes.Length > 4096) throw new IOException("Het lokale werkplekprofiel is ongeldig.");
        var binding = JsonSerializer.Deserialize<PrintBinding>(bytes) ?? throw new IOException("Het werkplekprofiel ontbreekt.");
        binding.Validate();
        if (binding.Origin != origin) throw new IOException("Dit printerprofiel hoort bij een andere omgeving. Koppel deze omgeving afzonderlijk.");
        return new ProtectedPrintWorkplace(root, binding);
    }

    /// <summary>
    /// Writes the profile into the binding's encrypted file first and only then points the index at
    /// that binding, so a failure before the final move leaves the index as it was.
    /// </summary>
    public ProtectedPrintWorkplace Save(LocalPrintProfile profile)
    {
        if (profile.Binding.Origin != origin) throw new ArgumentException("Een printerkoppeling mag niet naar een andere omgeving worden overgenomen.", nameof(profile));
        var workplace = new ProtectedPrintWorkplace(root, profile.Binding);
        workplace.SaveProfile(profile);

        var temporary = IndexFile + ".new";
        // Write-through and Flush(true) push the bytes to disk before the rename, and the
        // overwriting move swaps the index in one step instead of rewriting it in place.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, profile.Binding);
            stream.Flush(true);
        }
        File.Move(temporary, IndexFile, true);
        return workplace;
    }

    public void DeactivateLocalBinding()
    {
        if (!File.Exists(IndexFile)) return;
        // Renames rather than deletes, using a fresh GUID so repeated deactivations do not
        // collide; the encrypted workplace file itself is left untouched.
        File.Move(IndexFile, Path.Combine(root, "inactive-binding-" + Guid.NewGuid().ToString("N") + ".json"));
    }
}

public sealed record LocalPrintProfile(PrintBinding Binding, PrintCredential Credential, string OrganizationName, string WorkplaceName, string PrinterName, bool Confirmed)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, including the
    /// credential.
    /// </summary>
    public override string ToString() => "LocalPrintProfile [private]";
}

public sealed class ProtectedPrintWorkplace : IPrintSubmissionJournal
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Lock sync = new();
    private readonly string file;
    /// <summary>
    /// SHA-256 of the binding's identity string. It serves both as DPAPI entropy and, in hex, as
    /// the file name, so each binding gets its own file and cannot decrypt another binding's data.
    /// </summary>
    private readonly byte[] entropy;
    private readonly PrintBinding binding;
    /// <summary>
    /// Upper bound on journal entries: TryBeginAsync refuses new jobs once it is reached, and this
    /// class never removes entries.
    /// </summary>
    private const int MaximumEntries = 10_000;

    public ProtectedPrintWorkplace(string directory, PrintBinding binding)
    {
        binding.Validate();
        this.binding = binding;
        var salt = $"EvvaRia.Print.v1|{binding.Origin.AbsoluteUri}|{binding.OrganizationId:D}|{binding.DeviceId:D}|{binding.AgentId:D}";
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes(salt));
        Directory.CreateDirectory(directory);
        // The 32 hash bytes give 64 hex characters, so the file is named as those characters plus
        // ".protected", with .lock and .new siblings beside it.
        file = Path.Combine(Path.GetFullPath(directory), Convert.ToHexString(entropy) + ".protected");
    }

    public LocalPrintProfile? ReadProfile()
    {
        // The in-process lock serializes threads using this instance, and the lock file excludes
        // other processes, since a second FileShare.None open fails while one is held.
        lock (sync)
        using (OpenGate())
        {
            var profile = Load().Profile;
            if (profile is not null) ValidateProfile(profile);
            return profile;
        }
    }

    public void SaveProfile(LocalPrintProfile profile)
    {
        // Validated before taking the locks, so a bad profile fails without touching the file.
        ValidateProfile(profile);
        lock (sync)
        using (OpenGate())
        {
            var state = Load();
            Save(state with { Profile = profile });
        }
    }

    private void ValidateProfile(LocalPrintProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(profile.Binding);
        profile.Binding.Validate();
        // A workplace stores only the profile for the binding it was built from, which also fixed
        // its file name and entropy.
        if (profile.Binding != binding) throw new ArgumentException("Het printerprofiel hoort bij een andere koppeling.", nameof(profile));
        // Limits: printer name up to 260 characters, organization name up to 200, workplace name
        // up to 120, none of them blank or containing control characters. The credential's secret
        // must also pass PrintCredential.IsValid.
        if (profile.Credential is null || !PrintCredential.IsValid(profile.Credential.Secret) ||
            string.IsNullOrWhiteSpace(profile.PrinterName) || profile.PrinterName.Length > 260 || profile.PrinterName.Any(char.IsControl) ||
            string.IsNullOrWhiteSpace(profile.OrganizationName) || profile.OrganizationName.Length > 200 || profile.OrganizationName.Any(char.IsControl) ||
            string.IsNullOrWhiteSpace(profile.WorkplaceName) || profile.WorkplaceName.Length > 120 || profile.WorkplaceName.Any(char.IsControl))
        {
            throw new ArgumentException("De lokale printerwerkplek heeft geen geldige gegevens.", nameof(profile));
        }
    }

    /// <summary>
    /// Returns false when the id is already in the journal, completed or not, so the same job is
    /// not started twice. A new id is stored with a null outcome and saved before true is returned.
    /// </summary>
    public Task<bool> TryBeginAsync(Guid jobId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentOutOfRangeException.ThrowIfEqual(jobId, Guid.Empty);
        using var _ = sync.EnterScope();
        using var __ = OpenGate();
        var state = Load();
        if (state.Jobs.ContainsKey(jobId)) return Task.FromResult(false);
        // Checked after the duplicate test, so an id already present still returns false at the
        // cap instead of throwing.
        if (state.Jobs.Count >= MaximumEntries) throw new IOException("Het lokale printjournaal moet eerst worden beheerd; er wordt niets afgedrukt.");
        state.Jobs.Add(jobId, null);
        Save(state);
        return Task.FromResult(true);
    }

    public Task CompleteAsync(Guid jobId, LocalPrintOutcome outcome, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (sync)
        using (OpenGate())
        {
            var state = Load();
            // Completing requires a prior TryBeginAsync for the same id.
            if (!state.Jobs.TryGetValue(jobId, out var existing)) throw new InvalidOperationException("De printopdracht ontbreekt in het duurzame journaal.");
            // Repeating the same outcome is accepted and rewrites the file unchanged; a different
            // outcome for an already completed job is rejected.
            if (existing is not null && existing.Value != outcome) throw new InvalidOperationException("Een vastgelegde printuitkomst mag niet worden overschreven.");
            state.Jobs[jobId] = outcome;
            Save(state);
            return Task.CompletedTask;
        }
    }

    public Task<LocalPrintOutcome?> ReadOutcomeAsync(Guid jobId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (sync)
        using (OpenGate())
        {
            // Returns null both for an unknown id and for a job begun but not completed, since
            // both yield the default of the nullable value.
            return Task.FromResult(Load().Jobs.GetValueOrDefault(jobId));
        }
    }

    /// <summary>
    /// Opened per operation and closed on dispose; the lock file itself is never deleted.
    /// </summary>
    private FileStream OpenGate() => new(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    private State Load()
    {
        // A missing file means an empty state with no profile and no jobs.
        if (!File.Exists(file)) return new State(null, []);
        var encrypted = File.ReadAllBytes(file);
        // 4,194,304 bytes is 4 MiB; larger files are rejected before decryption.
        if (encrypted.Length > 4_194_304) throw new IOException("Het beveiligde printjournaal heeft geen geldige grootte.");
        // CurrentUser scope means only the same Windows user account can decrypt, and only with
        // the matching binding-specific entropy.
        var bytes = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
        // The decrypted JSON is zeroed whether or not deserialization succeeds.
        try { return JsonSerializer.Deserialize<State>(bytes, Json) ?? throw new IOException("Het printjournaal kon niet worden geopend."); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private void Save(State state)
    {
        var serialized = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        // The finally zeroes the plaintext JSON even when encryption or writing fails.
        try
        {
            var protectedBytes = ProtectedData.Protect(serialized, entropy, DataProtectionScope.CurrentUser);
            var temporary = file + ".new";
            // Written to a .new file with write-through and flushed before the overwriting move,
            // so a crash mid-write leaves the previous journal in place.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(true);
            }
            File.Move(temporary, file, true);
        }
        finally { CryptographicOperations.ZeroMemory(serialized); }
    }

    /// <summary>
    /// Null outcome means the job was begun but not yet completed.
    /// </summary>
    private sealed record State(LocalPrintProfile? Profile, Dictionary<Guid, LocalPrintOutcome?> Jobs);
}
