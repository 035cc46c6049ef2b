/*
 * Installs a fixed, local-test-only world map payload into a staged build directory. InstallAsync
 * needs an approved policy from ValidatePolicy, checks the staged manifest against ManifestHash,
 * then turns its file list into entries pinned by length and hash and groups them by hash. Each
 * group either hardlinks a matching read-only file from the current install or a failed attempt,
 * whose pins ReadReusePins reads from their receipts, or copies the source while hashing it.
 * Duplicates in a group become hardlinks. Every relative path goes through SafePath and NoReparse.
 * A receipt is written last, and later runs read it back as reuse pins.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Garvira.Desktop.Shared;

public static class WorldMapLocalPayload
{
    public const string ManifestName = "world-map-inputs.json";
    /// <summary>
    /// Written into the staged build at the end of InstallAsync, and read back by ReadReusePins
    /// from the current build and from failed attempts.
    /// </summary>
    public const string ReceiptName = "world-map-installation.json";
    // Bind to the exact signed-composition bytes and its independently
    // hashable region and source pins, not merely the files data-* summary.
    public const string ManifestHash = "0A96CCEB322124EA0131E8C8BD6FB431EBE629AEFCF95CC93A8197A5A7D5BA93";
    public const string PackageId = "garvira_world_cities_local_0d8853544b625ebd324cbbd9";
    /// <summary>
    /// Checked ordinally, so its case must match exactly, even though path sets and pin
    /// dictionaries elsewhere ignore case.
    /// </summary>
    private const string Prefix = "assets/world/garvira_local_city_test/";

    /// <summary>
    /// Returns false only when the worldMap object is absent; any present but mismatched field
    /// throws, and a missing inner field surfaces as KeyNotFoundException from GetProperty.
    /// </summary>
    public static bool ValidatePolicy(JsonElement policy)
    {
        if (!policy.TryGetProperty("worldMap", out JsonElement world))
            return false;
        // All pinned strings must match exactly, localTestsOnly must be true, and both
        // publicationAllowed and conversionRightsReady must be false.
        if (world.GetProperty("packageId").GetString() != PackageId
            || world.GetProperty("exportFeature").GetString()
                != "garvira_world_cities_local_test"
            || world.GetProperty("sourceManifest").GetString()
                != "GARVIRA Dev/GARVIRA Client/assets/world/garvira_local_city_test/install-inputs.json"
            || world.GetProperty("sourceManifestSha256").GetString()
                != ManifestHash
            || world.GetProperty("bindingSha256").GetString()
                != "76692A2F0CDE510F58DFA1FE24C8A833A2FE2A75203B08BF0122DCC21BED8FFE"
            || !world.GetProperty("localTestsOnly").GetBoolean()
            || world.GetProperty("publicationAllowed").GetBoolean()
            || world.GetProperty("conversionRightsReady").GetBoolean())
            throw new InvalidDataException("Unapproved World map policy.");
        return true;
    }

    /// <summary>
    /// Applies lexical rules first, then a resolved-path containment check, then a reparse walk.
    /// For example, "assets/world/garvira_local_city_test/../x" fails on its ".." segment, and
    /// "a./b" fails because a segment ends in a dot, which Windows path normalization would strip.
    /// </summary>
    private static string SafePath(string root, string relative)
    {
        // Backslash is not in the allowed character set, so '/' is the only separator the segment
        // split below has to handle.
        if (!relative.StartsWith(Prefix, StringComparison.Ordinal)
            || relative.Any(c => !char.IsAsciiLetterOrDigit(c)
                && c is not '-' and not '.' and not '/' and not '_')
            || relative.Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.')))
            throw new InvalidDataException(
                "World map path escapes its closed resource scope.");
        // Root plus a single trailing backslash stops a sibling folder from passing: for root
        // C:\inst, the path C:\install2\x fails because it does not start with "C:\inst\".
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + '\\',
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("World map path escapes installation.");
        NoReparse(full);
        return full;
    }

    /// <summary>
    /// Walks from the full path up to the drive root and throws if any existing component carries
    /// the reparse attribute. Components that do not exist yet are skipped, so a target that will
    /// be created still passes.
    /// </summary>
    private static void NoReparse(string path)
    {
        for (string? parent = Path.GetFullPath(path); parent != null;
            parent = Path.GetDirectoryName(parent))
        {
            if ((File.Exists(parent) || Directory.Exists(parent))
                && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("World map refuses reparse paths.");
        }
    }

    /// <summary>
    /// Opens the file for shared reading with a 1 MiB buffer and returns the digest as uppercase
    /// hex, so it is directly comparable with the pinned constants and entry hashes.
    /// </summary>
    private static async Task<string> HashAsync(string path,
        InstallationProgress? progress = null)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024 * 1024, useAsync: true);
        return Convert.ToHexString(await InstallationProgress.HashAsync(stream,
            progress));
    }

    /* One retained immutable closure from the installed build and any failed
       attempts. Absence is “do not reuse”. Later file replacement is
       detected by length+hash. */
    private static Dictionary<string, (long Bytes, string Sha256)>? ReadReusePins(
        string root, bool requireCurrentManifest, InstallationProgress? progress)
    {
        // A reparse-point root throws here rather than returning null, so a redirected install
        // directory aborts the whole installation.
        NoReparse(root);
        string path = Path.Combine(root, ReceiptName);
        // No receipt means the directory offers no reusable files.
        if (!File.Exists(path))
            return null;
        NoReparse(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        // Receipts over 8 MiB are ignored as donors rather than parsed.
        if (file.Length > 8 * 1024 * 1024)
            return null;
        using var document = JsonDocument.Parse(file);
        JsonElement receipt = document.RootElement;
        // A receipt is only used if it claims success for this package with the local-test flags
        // set. The current build may come from an older manifest when requireCurrentManifest is
        // false, while failed attempts must match ManifestHash.
        if (!receipt.GetProperty("success").GetBoolean()
            || receipt.GetProperty("packageId").GetString() != PackageId
            || (requireCurrentManifest
                && receipt.GetProperty("manifestSha256").GetString()
                    != ManifestHash)
            || !receipt.GetProperty("localTestsOnly").GetBoolean()
            || receipt.GetProperty("publicationAllowed").GetBoolean()
            || receipt.GetProperty("conversionRightsReady").GetBoolean())
            return null;
        // Case-insensitive keys agree with the case-insensitive path set InstallAsync builds from
        // the manifest.
        var result = new Dictionary<string, (long Bytes, string Sha256)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement item in receipt.GetProperty("files").EnumerateArray())
        {
            string? itemPath = item.GetProperty("path").GetString();
            // An unsafe path throws instead of returning null, so a tampered receipt stops the
            // install, whereas a header mismatch only disables reuse.
            SafePath(root, itemPath ?? "");
            long bytes = item.GetProperty("bytes").GetInt64();
            string? sha = item.GetProperty("sha256").GetString();
            // Each hash must be exactly 64 hex digits in any case. A duplicate path throws, and so
            // does a 8354th entry, since the count is tested after TryAdd.
            if (bytes < 0 || sha is not { Length: 64 }
                || !sha.All(Uri.IsHexDigit)
                || !result.TryAdd(itemPath!, (bytes, sha)) || result.Count > 8353)
                throw new InvalidDataException(
                    "Invalid installed map reuse roster.");
            progress?.Advance(0, 1);
        }
        return result;
    }

    /// <summary>
    /// Path, length and hash must all agree. The hash comparison ignores case because receipt
    /// hashes are not normalized, while entry hashes are uppercase.
    /// </summary>
    private static bool MatchesReusePin(
        IReadOnlyDictionary<string, (long Bytes, string Sha256)> pins,
        string path, long bytes, string hash)
        => pins.TryGetValue(path, out var pin)
            && pin.Bytes == bytes
            && string.Equals(pin.Sha256, hash,
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Path is relative and under Prefix, Source is an absolute full path, and Hash is uppercase
    /// hex.
    /// </summary>
    private sealed record Entry(string Path, string Source, long Bytes,
        string Hash);

    public static async Task InstallAsync(string workspace, string staged,
        string current, UpdateArtifact artifact,
        InstallationProgress? progress = null)
    {
        string manifestPath = Path.Combine(staged, ManifestName);
        // A policy is read only for local-test artifacts, so other artifacts always end up with a
        // null policy.
        byte[]? policyBytes = artifact.LocalTestsOnly
            ? InstalledLocalTestPolicy.ReadApproved(workspace,
                artifact.LocalTestPolicySha256)
            : null;
        using JsonDocument? policy = policyBytes == null
            ? null
            : JsonDocument.Parse(policyBytes);
        // Without an approved policy the install passes only if the staged package has no world
        // manifest; a present manifest throws instead.
        if (!(policy != null && ValidatePolicy(policy.RootElement)))
        {
            if (File.Exists(manifestPath))
                throw new InvalidDataException(
                    "World assets require machine-bound local admission.");
            return;
        }
        NoReparse(staged);
        // Size is capped at 16 MiB before the file is hashed or loaded into memory.
        if (!File.Exists(manifestPath)
            || new FileInfo(manifestPath).Length > 16 * 1024 * 1024)
            throw new InvalidDataException("The signed package has another World map input manifest.");
        if (await HashAsync(manifestPath, progress) != ManifestHash)
            throw new InvalidDataException("The signed package has another World map input manifest.");
        byte[] bytes = await File.ReadAllBytesAsync(manifestPath);
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement root = document.RootElement;
        if (root.GetProperty("schema").GetString()
                != "garvira.world-city-source-admission-candidate.v2"
            || root.GetProperty("proposed_package_id").GetString() != PackageId
            || !root.GetProperty("localTestsOnly").GetBoolean()
            || root.GetProperty("publicationAllowed").GetBoolean()
            || root.GetProperty("conversionRightsReady").GetBoolean())
            throw new InvalidDataException("Unapproved map composition.");
        var entries = new List<Entry>();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (JsonElement item in root.GetProperty("files").EnumerateArray())
        {
            string uri = item.GetProperty("path").GetString() ?? "";
            if (!uri.StartsWith("res://", StringComparison.Ordinal))
                throw new InvalidDataException("Invalid map resource URI.");
            string relative = uri[6..];
            SafePath(staged, relative);
            // Each source must resolve under the workspace or under .codex\visualizations in the
            // user profile; anything else throws.
            string source = Path.GetFullPath(item.GetProperty("source").GetString()!);
            string generated = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile), ".codex",
                    "visualizations") + '\\';
            // The trailing backslash keeps a sibling directory whose name merely begins with the
            // workspace name outside the allowed root.
            string repoRoot = Path.GetFullPath(workspace).TrimEnd('\\') + '\\';
            if (!source.StartsWith(repoRoot, StringComparison.OrdinalIgnoreCase)
                && !source.StartsWith(generated, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("World source leaves approved local data roots.");
            long sourceBytes = item.GetProperty("bytes").GetInt64();
            string sourceHash = item.GetProperty("sha256").GetString()!.ToUpperInvariant();
            // The set ignores case, so two paths differing only in letter case count as duplicates
            // and throw.
            if (!paths.Add(relative) || sourceBytes < 0 || sourceHash.Length != 64
                || !sourceHash.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid map resource pin.");
            // Checked arithmetic throws OverflowException instead of wrapping when the byte total
            // exceeds long.
            totalBytes = checked(totalBytes + sourceBytes);
            entries.Add(new Entry(relative, source, sourceBytes, sourceHash));
        }
        // The closure must match the fixed count and byte total exactly, and also the counts the
        // manifest declares about itself.
        if (entries.Count != 8353 || totalBytes != 85_586_253_071
            || root.GetProperty("files_count").GetInt32() != entries.Count
            || root.GetProperty("payload_bytes").GetInt64() != totalBytes)
            throw new InvalidDataException("Incomplete map resource closure.");

        // Entries with identical content share one group, so each content is copied or reused once
        // and its other paths become hardlinks.
        var groups = entries.GroupBy(e => e.Hash).ToArray();
        // The same hash with different lengths throws, which also guarantees every entry in a
        // group has the first entry's length.
        if (groups.Any(g => g.Any(e => e.Bytes != g.First().Bytes)))
            throw new InvalidDataException("Conflicting duplicate map content.");
        progress?.Stage(4);

        var reuseRoots = new List<(string Root,
            Dictionary<string, (long Bytes, string Sha256)> Pins)>();
        // The current build is consulted first, so ReusableFrom prefers its files over those of
        // failed attempts.
        var currentPins = ReadReusePins(current, false, progress);
        if (currentPins != null)
            reuseRoots.Add((current, currentPins));
        // Failed attempts are sibling directories of the current build whose names match
        // ".garvira-failed-*".
        foreach (string failed in Directory.EnumerateDirectories(
            Path.GetDirectoryName(current)!, ".garvira-failed-*"))
        {
            var failedPins = ReadReusePins(failed, true, progress);
            if (failedPins != null)
                reuseRoots.Add((failed, failedPins));
        }
        // Returns the first donor file whose receipt pin matches, that exists with the pinned
        // length and that carries ReadOnly. Its content hash is only verified later, in the copy
        // loop.
        string? ReusableFrom(Entry entry)
        {
            foreach (var candidate in reuseRoots)
            {
                if (!MatchesReusePin(candidate.Pins, entry.Path, entry.Bytes,
                    entry.Hash))
                    continue;
                string installed = SafePath(candidate.Root, entry.Path);
                if (File.Exists(installed)
                    && new FileInfo(installed).Length == entry.Bytes
                    && (File.GetAttributes(installed)
                        & FileAttributes.ReadOnly) != 0)
                    return installed;
            }
            return null;
        }
        // The reuse decision rests on each group's first entry alone, since every alias will link
        // to that one file.
        var reuse = groups.ToDictionary(g => g.Key,
            g => ReusableFrom(g.First()));
        // Counts one length per group that must be copied; two paths sharing 10 bytes of content
        // add 10, and reused groups add nothing.
        long required = groups.Where(g => reuse[g.Key] == null)
            .Sum(g => g.First().Bytes);
        // Requires the copy bytes plus a fixed 2 GiB reserve on the staged drive, because
        // hardlinks consume no additional content space.
        if (new DriveInfo(Path.GetPathRoot(staged)!).AvailableFreeSpace
            < required + 2L * 1024 * 1024 * 1024)
            throw new IOException(
                "Insufficient space for unique World contents and recovery reserve.");

        long copiedBytes = 0;
        int aliases = 0;
        int reused = 0;
        var files = new List<object>();
        var buffer = new byte[4 * 1024 * 1024];
        foreach (var group in groups)
        {
            Entry first = group.First();
            string target = SafePath(staged, first.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string? previousTarget = reuse[group.Key];
            if (previousTarget != null)
            {
                /* Revalidate the installed previous file by hash, then create
                   a read-only hardlink into the new build. */
                await using var previous = new FileStream(previousTarget,
                    FileMode.Open, FileAccess.Read, FileShare.Read,
                    1024 * 1024, useAsync: true);
                // ReusableFrom checked only length and attributes, so the donor is fully rehashed
                // here before any link to it is made.
                if (Convert.ToHexString(await InstallationProgress.HashAsync(
                    previous, progress)) != first.Hash)
                    throw new InvalidDataException(
                        "Installed map reuse source changed.");
                if (!WindowsHardLinks.TryCreate(target, previousTarget))
                {
                    // The error code is read immediately after the failed call, before anything
                    // else can overwrite it.
                    int reuseFailure = Marshal.GetLastWin32Error();
                    throw new Win32Exception(reuseFailure,
                        "Cannot retain immutable installed map content: win32="
                        + reuseFailure + " path=" + first.Path);
                }
                reused++;
            }
            else
            {
                /* Single stream: hash exactly as copied, no TOCTOU during
                   setup. File contents encountered under .codex/visualizations
                   remain regular (no reparse/shortcut resolution). */
                NoReparse(first.Source);
                await using (var input = new FileStream(first.Source, FileMode.Open,
                    FileAccess.Read, FileShare.Read, buffer.Length,
                    useAsync: true))
                await using (var output = new FileStream(target, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, buffer.Length,
                    useAsync: true))
                using (var hash = System.Security.Cryptography
                    .IncrementalHash.CreateHash(
                        System.Security.Cryptography.HashAlgorithmName.SHA256))
                {
                    // A length mismatch is rejected before any byte is written.
                    if (input.Length != first.Bytes)
                        throw new InvalidDataException("Map source length changed.");
                    long written = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        written += read;
                        // Growth past the pinned length aborts mid-copy instead of writing an
                        // oversized file.
                        if (written > first.Bytes)
                            throw new InvalidDataException("Map source expanded during installation.");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        progress?.Advance(read, 0);
                    }
                    await output.FlushAsync();
                    // A short read or a digest differing from the pin throws after flushing,
                    // leaving the partial target in the staged directory.
                    if (written != first.Bytes
                        || Convert.ToHexString(hash.GetHashAndReset()) != first.Hash)
                        throw new InvalidDataException("Map source hash differs from the signed roster.");
                }
                // The target is re-read from disk, so what was actually stored is verified
                // separately from the bytes that were streamed.
                if (await HashAsync(target, progress) != first.Hash)
                    throw new InvalidDataException("Copied map content failed verification.");
                copiedBytes += first.Bytes;
            }
            // ReadOnly is what ReusableFrom demands of a donor, so it makes this file eligible for
            // reuse by a later install.
            File.SetAttributes(target, File.GetAttributes(target)
                | FileAttributes.ReadOnly);
            // The group's first entry is recorded without linking; every other entry becomes a
            // hardlink to the same target.
            foreach (Entry entry in group)
            {
                string entryTarget = SafePath(staged, entry.Path);
                if (!ReferenceEquals(entry, first))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(entryTarget)!);
                    if (!WindowsHardLinks.TryCreate(entryTarget, target))
                        throw new Win32Exception(Marshal.GetLastWin32Error(),
                            "Cannot create immutable map alias: " + entry.Path);
                    aliases++;
                }
                // The receipt stores the on-disk length and time next to the pinned hash, and
                // ReadReusePins later trusts these length and hash pins.
                var info = new FileInfo(entryTarget);
                files.Add(new
                {
                    path = entry.Path,
                    bytes = info.Length,
                    // UTC ticks are unambiguous across DST and host TZ.
                    modifiedTicks = info.LastWriteTimeUtc.Ticks,
                    sha256 = entry.Hash
                });
                progress?.Advance(0, 1);
            }
            Console.WriteLine($"GARVIRA_WORLD_INSTALL {files.Count}/{entries.Count} copied={copiedBytes}");
        }
        // Carries exactly the fields ReadReusePins checks, with success true and the local-test
        // flags fixed.
        string receipt = JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            success = true,
            packageId = PackageId,
            manifestSha256 = ManifestHash,
            localTestsOnly = true,
            publicationAllowed = false,
            conversionRightsReady = false,
            copiedBytes,
            reusedContentFiles = reused,
            hardLinkAliases = aliases,
            files,
            completedUtc = DateTimeOffset.UtcNow
        });
        // Written only after every group has been installed and verified, so a receipt with
        // success true never describes a partial build.
        DesktopProfileStore.AtomicWrite(Path.Combine(staged, ReceiptName), receipt);
    }
}
