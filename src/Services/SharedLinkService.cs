using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// File storage for "Create Unlisted Link". The designer posts the project as JSON and gets back a
/// short random id; the shared link fetches it from here.
///
/// Ids are unguessable (8 chars from a 36-char alphabet, via the CSPRNG), links auto-expire - resume
/// snapshots after 7 days, manual share links after 1 year - and storage has a size cap with
/// oldest-first eviction (resume snapshots go first).
/// </summary>
public class SharedLinkService
{
    static readonly TimeSpan MaxAge = TimeSpan.FromDays(365);
    static readonly TimeSpan ResumeMaxAge = TimeSpan.FromDays(7);
    const string IdAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
    const int IdLength = 8;
    const int DefaultMaxTotalMegabytes = 200;

    private readonly string _folder;
    private readonly string _resumeFolder;
    private readonly long _maxTotalBytes;

    public SharedLinkService(IConfiguration configuration)
    {
        // Override with SharedLinksPath in appsettings.Local.json (e.g. a share folder).
        string? configured = configuration["SharedLinksPath"];
        _folder = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           "SpeakerBoxDesigner", "SharedLinks")
            : configured;
        // Resume snapshots live in their own subfolder so their shorter lifetime doesn't touch
        // manual links.
        _resumeFolder = Path.Combine(_folder, "resume");
        Directory.CreateDirectory(_folder);
        Directory.CreateDirectory(_resumeFolder);

        // An int count of megabytes times a long keeps the product in long: 200 gives 209,715,200
        // bytes. A missing, non-numeric, zero or negative value falls back to 200.
        _maxTotalBytes = (int.TryParse(configuration["SharedLinksMaxMegabytes"], out int mb) && mb > 0
            ? mb : DefaultMaxTotalMegabytes) * 1024L * 1024L;
    }

    public string Save(string json) => Save(json, _folder);

    /// <summary>Save a session-resume snapshot (7-day lifetime, own folder).</summary>
    public string SaveResumeSnapshot(string json) => Save(json, _resumeFolder);

    private string Save(string json, string folder)
    {
        // Expired files are pruned first, so the size check counts only live files and evicts
        // fewer.
        PruneOldLinks();
        MakeRoomFor(json.Length);
        // Collision-checked generation: a colliding fresh id must NOT overwrite a link or snapshot
        // already stored. Checked across both folders; vanishingly rare anyway - 36^8 is ~2.8 trillion.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            string id = GenerateId();
            // Both folders are checked because Load returns the first match across them. A
            // duplicate id would shadow or be shadowed.
            if (!File.Exists(GetPath(_folder, id)) && !File.Exists(GetPath(_resumeFolder, id)))
            {
                File.WriteAllText(GetPath(folder, id), json);
                return id;
            }
        }
        // Effectively unreachable, but never silently overwrite an existing file.
        string fallback = GenerateId() + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x");
        File.WriteAllText(GetPath(folder, fallback), json);
        return fallback;
    }

    /// <summary>The saved JSON for an id, or null if unknown/expired/invalid.</summary>
    public string? Load(string id)
    {
        // Only lowercase letters and digits pass, so an id can never add a separator or dot to the
        // path GetPath builds.
        if (!IsValidId(id)) return null;
        // Check manual links first, then resume snapshots - Save keeps ids unique across both
        // folders, so order only matters for speed.
        foreach (string folder in new[] { _folder, _resumeFolder })
        {
            string path = GetPath(folder, id);
            if (File.Exists(path))
            {
                // A read that fails, for example on a file deleted by a concurrent prune, answers
                // null just like an unknown id.
                try { return File.ReadAllText(path); } catch { return null; }
            }
        }
        return null;
    }

    private static string GetPath(string folder, string id) => Path.Combine(folder, id + ".json");

    private static bool IsValidId(string id)
        => id.Length > 0 && id.Length <= 40 && id.All(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9'));

    private static string GenerateId()
    {
        Span<char> chars = stackalloc char[IdLength];
        for (int i = 0; i < IdLength; i++)
        {
            // GetInt32 draws uniformly from 0..35, so every character is equally likely.
            chars[i] = IdAlphabet[RandomNumberGenerator.GetInt32(IdAlphabet.Length)];
        }
        return new string(chars);
    }

    /// <summary>Delete links older than their folder's maximum age (pruned on each save, not a
    /// background task).</summary>
    private void PruneOldLinks()
    {
        try
        {
            var folders = new[] { (_folder, MaxAge), (_resumeFolder, ResumeMaxAge) };
            foreach ((string folder, TimeSpan maxAge) in folders)
            {
                // The cutoff is per folder and goes by last write time: 365 days for links, 7 days
                // for snapshots.
                DateTime cutoff = DateTime.UtcNow - maxAge;
                foreach (string file in Directory.EnumerateFiles(folder, "*.json"))
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                    }
                }
            }
        }
        catch
        {
            // Best-effort housekeeping - a failed prune must never break saving a link.
        }
    }

    /// <summary>Evict the oldest links (resume snapshots first, then manual ones) until the folder's total size
    /// fits the configured cap (SharedLinksMaxMegabytes, default 200 MB) after accepting an
    /// incoming payload of the given size. Same best-effort stance as PruneOldLinks.</summary>
    private void MakeRoomFor(long incomingBytes)
    {
        try
        {
            var resumeFiles = new DirectoryInfo(_resumeFolder).GetFiles("*.json");
            var manualFiles = new DirectoryInfo(_folder).GetFiles("*.json");
            // The incoming payload is counted before anything is evicted, so the cap holds after
            // the write.
            long total = resumeFiles.Sum(f => f.Length) + manualFiles.Sum(f => f.Length) + incomingBytes;
            if (total <= _maxTotalBytes)
            {
                return;
            }

            // Resume snapshots go first, then oldest manual links.
            var victims = resumeFiles.OrderBy(f => f.LastWriteTimeUtc)
                .Concat(manualFiles.OrderBy(f => f.LastWriteTimeUtc));
            foreach (FileInfo victim in victims)
            {
                // If one payload alone exceeds the cap, every file is deleted and the save still
                // goes ahead. A failed Delete ends eviction through the catch.
                total -= victim.Length;
                victim.Delete();
                if (total <= _maxTotalBytes)
                {
                    return;
                }
            }
        }
        catch
        {
            // Best-effort housekeeping, as in PruneOldLinks - never break saving a link.
        }
    }
}
