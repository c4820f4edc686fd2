/*
 * Reports DLLs that appear or change in the plugin folder, and files whose names match the
 * indicator list. Each Scan fingerprints every .dll up to three levels deep by size and last write
 * time. It then compares the result with the previous inventory, which is held in memory or, on
 * the first call, read from a JSON state file. New or changed files the caller does not already
 * know about become PluginInstalled events, and the current inventory is then saved. When the
 * server version differs from the saved one, that scan only records a new baseline.
 */
using System.Text.Json;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

// Ce a văzut scanarea în folderul de plugin-uri și ce nu era acolo
// înainte. Prima scanare pornește cu inventarul salvat la ultima rulare,
// ca să nu se declare "instalat" tot ce era deja acolo.
public sealed class PluginFolderScan(string pluginFolder, string stateDirectory)
{
    /// <summary>
    /// Matched by file name alone, ignoring case, at any scanned depth, and reported on every scan
    /// while present, not only when new.
    /// </summary>
    public static readonly string[] Indicators = ["helper.dll", "EmbyHelper.dll", "EmbyScripterX.xml", "ReadyState.xml"];
    private sealed class State
    {
        /// <summary>
        /// Relative path to a "length@ticks" fingerprint.
        /// </summary>
        public Dictionary<string, string> Files { get; set; } = [];

        public string ServerVersion { get; set; } = string.Empty;
    }

    private readonly string _statePath = Path.Combine(stateDirectory, "plugin-files.json");

    /// <summary>
    /// Null until the first Scan loads the saved state; afterwards it holds the previous scan's
    /// inventory.
    /// </summary>
    private Dictionary<string, string>? _known;

    // Versiunea cu care s-a făcut ultima scanare, ca o instalare sau
    // upgrade de Jellyfin să nu se raporteze ca plugin instalat manual.
    private string? _knownServerVersion;

    // recentlyInstalled: true dacă catalogul știe deja despre treaba asta
    // (eveniment propriu), ca să nu apară două alerte pentru una.
    public List<SecurityEvent> Scan(Func<string, bool> recentlyInstalled, string serverVersion = "")
    {
        var events = new List<SecurityEvent>();
        if (!Directory.Exists(pluginFolder)) {
            return events;
        }

        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        // Inaccessible folders are skipped instead of throwing, so a single unreadable folder does
        // not stop the scan.
        foreach (var file in Directory.EnumerateFiles(pluginFolder, "*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true })) {
            var name = Path.GetFileName(file);
            var rel = Path.GetRelativePath(pluginFolder, file);
            if (Indicators.Contains(name, StringComparer.OrdinalIgnoreCase)) {
                events.Add(new SecurityEvent { Kind = EventKind.BackdoorIndicator, Detail = rel });
            }

            // Only DLLs enter the inventory; an indicator that is not a DLL is reported but not
            // fingerprinted.
            if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            try {
                var info = new FileInfo(file);
                // A 20480-byte file becomes "20480@" plus its write-time ticks, so rewriting it
                // with the same size still changes the fingerprint.
                current[rel] = info.Length + "@" + info.LastWriteTimeUtc.Ticks;
            } catch (IOException) {
            }
        }

        if (_known is null) {
            (_known, _knownServerVersion) = Load();
        }

        var known = _known;
        // An upgrade skips comparison for this scan, so DLLs replaced by the server update are not
        // reported.
        var upgraded = (_knownServerVersion ?? string.Empty) != serverVersion;
        // With no saved state the first scan raises no install events and only records a baseline;
        // deleted files never raise one, because only current files are checked.
        if (known is not null && !upgraded) {
            foreach (var (rel, fp) in current) {
                var isNew = !known.TryGetValue(rel, out var old);
                if (!isNew && old == fp) {
                    continue;
                }

                // Asked only for new or changed files, so the caller's check runs for real
                // differences only.
                if (recentlyInstalled(rel)) {
                    continue;
                }

                events.Add(new SecurityEvent { Kind = EventKind.PluginInstalled, Detail = rel + (isNew ? Localizer.T(" (copiat în folderul de plugin-uri, nu instalat din catalog)", " (copied into the plugin folder, not installed from the catalog)") : Localizer.T(" (fișier schimbat în afara catalogului)", " (file changed outside the catalog)")) });
            }
        }

        // The baseline is replaced even when comparison was skipped, so each change is reported
        // once.
        _known = current;
        _knownServerVersion = serverVersion;
        Save(current, serverVersion);
        return events;
    }

    private (Dictionary<string, string>?, string?) Load()
    {
        try {
            if (!File.Exists(_statePath)) {
                return (null, null);
            }

            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath));
            // A file holding JSON null counts as no saved state.
            return state is null ? ((Dictionary<string, string>?)null, (string?)null) : (state.Files, state.ServerVersion);
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            return (null, null);
        }
    }

    private void Save(Dictionary<string, string> current, string serverVersion)
    {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // A failed write is ignored; the in-memory baseline still moves on, so after a restart
            // the comparison starts from the older file.
            File.WriteAllText(_statePath, JsonSerializer.Serialize(new State { Files = current, ServerVersion = serverVersion }));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
    }
}
