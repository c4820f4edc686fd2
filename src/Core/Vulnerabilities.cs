/*
 * Keeps a fixed list of known server flaws, each paired with the first version without it, and
 * filters that list against a given version.
 */
namespace SecurityNotifications.Core;

/// <summary>
/// Vulnerabilități publicate ale serverului Jellyfin și versiunea care le repară.
/// </summary>
public static class Vulnerabilities
{
    public sealed record Vulnerability(string Id, string Impact, Version FixedIn);

    /// <summary>
    /// Affecting keeps an entry only when its FixedIn is strictly greater than the version. At
    /// 10.8.10, both 10.8.10 entries drop out, while the 10.8.13 and 10.10.7 entries remain.
    /// </summary>
    public static readonly IReadOnlyList<Vulnerability> Jellyfin =
    [
        new("CVE-2021-21402", "arbitrary file read", new Version(10, 7, 1)),
        new("CVE-2021-29490", "unauthenticated server-side request forgery", new Version(10, 7, 3)),
        new("CVE-2023-30626", "path traversal in the client log upload, code execution", new Version(10, 8, 10)),
        new("CVE-2023-30627", "stored XSS through a device name, administrator takeover", new Version(10, 8, 10)),
        new("CVE-2023-49096", "argument injection into FFmpeg", new Version(10, 8, 13)),
        new("CVE-2025-31499", "argument injection into FFmpeg (bypass of the earlier fix)", new Version(10, 10, 7)),
    ];

    /// <summary>Those fixed in a version later than <paramref name="version"/>.</summary>
    public static List<Vulnerability> Affecting(IReadOnlyList<Vulnerability> list, Version version) =>
        list.Where(v => v.FixedIn > version).ToList();
}
