/*
 * Keeps the app settings as JSON in two copies, one under roaming and one under local application
 * data, and keeps a seven-day log of connection sessions. On load, each copy is read on its own,
 * and an unreadable copy counts as absent. The copy with the later LastUpdatedUtc stamp wins, and
 * it is normalized before use. On save, the settings are normalized and stamped, then written to
 * both copies through a temporary file that is moved into place. History calls share one lock
 * around every read-modify-write of the history file. Record appends only when the existing file
 * could be read, and All drops expired entries and writes the list back when anything was removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AltaDor.Core.Models;

namespace AltaDor.Core.Security
{
    public static class AppSettingsStore
    {
        /// <summary>
        /// Both folders hold an identical settings.json after a successful Save, so either copy can
        /// restore the settings if the other is lost.
        /// </summary>
        private static readonly string RoamingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AltaDor");
        private static readonly string LocalDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltaDor");
        private static readonly string RoamingFile = Path.Combine(RoamingDirectory, "settings.json");
        private static readonly string LocalFile = Path.Combine(LocalDirectory, "settings.json");
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public static AppSettings Load()
        {
            Directory.CreateDirectory(RoamingDirectory);
            Directory.CreateDirectory(LocalDirectory);
            var roaming = TryLoad(RoamingFile);
            var local = TryLoad(LocalFile);
            // If neither copy can be read, defaults are used, and Normalize still fills them in.
            var loaded = PickNewest(roaming, local) ?? new AppSettings();
            Normalize(loaded);
            return loaded;
        }

        public static void Save(AppSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            Normalize(settings);
            // The stamp is taken after Normalize in the round-trip "O" format, so ParseTimestamp
            // can read it back exactly when PickNewest compares the two copies.
            settings.LastUpdatedUtc = DateTime.UtcNow.ToString("O");
            Directory.CreateDirectory(RoamingDirectory);
            Directory.CreateDirectory(LocalDirectory);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            // The roaming copy is written first. If its write or check throws, the local copy is
            // not touched and the exception reaches the caller.
            WriteAndVerify(RoamingFile, json);
            WriteAndVerify(LocalFile, json);
        }

        /// <summary>
        /// The text goes to a sibling .tmp file and is then moved over the target, so the target
        /// never holds a half-written document. It is then read back and deserialized. A null
        /// result throws InvalidDataException, and malformed JSON throws from the deserializer.
        /// </summary>
        private static void WriteAndVerify(string path, string json)
        {
            var temp = path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, path, overwrite: true);
            var check = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
            if (check == null)
            {
                throw new InvalidDataException("The settings file could not be verified.");
            }
        }

        /// <summary>
        /// Any failure, whether I/O or JSON, returns null, so a corrupt copy is treated the same as
        /// a missing one and PickNewest falls back to the other copy.
        /// </summary>
        private static AppSettings? TryLoad(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
                if (settings != null)
                {
                    Normalize(settings);
                }

                return settings;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ties go to the first argument, which Load passes as the roaming copy. If both stamps are
        /// unreadable, both parse to MinValue and the roaming copy is kept.
        /// </summary>
        private static AppSettings? PickNewest(AppSettings? first, AppSettings? second)
        {
            if (first == null)
            {
                return second;
            }

            if (second == null)
            {
                return first;
            }

            var firstTime = ParseTimestamp(first.LastUpdatedUtc);
            var secondTime = ParseTimestamp(second.LastUpdatedUtc);
            return secondTime > firstTime ? second : first;
        }

        /// <summary>
        /// An empty or unparsable stamp maps to DateTime.MinValue, so any copy with a valid stamp
        /// wins over it.
        /// </summary>
        private static DateTime ParseTimestamp(string value)
        {
            return DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToUniversalTime()
                : DateTime.MinValue;
        }

        /// <summary>
        /// The SocksPort repair runs first, so the HttpPort check compares against a valid SOCKS
        /// port. For example, if SocksPort is 0 and HttpPort is 10808, SocksPort becomes 10808,
        /// which now collides with HttpPort, so HttpPort moves to 10809. If SocksPort is 10809 and
        /// HttpPort is also 10809, HttpPort becomes 10808.
        /// </summary>
        private static void Normalize(AppSettings settings)
        {
            settings.Language = settings.Language is "fa" or "en" or "ru" or "zh" ? settings.Language : "en";
            settings.Theme = string.IsNullOrWhiteSpace(settings.Theme) ? "dark" : settings.Theme;
            if (settings.SocksPort <= 0 || settings.SocksPort > ushort.MaxValue)
            {
                settings.SocksPort = 10808;
            }

            if (settings.HttpPort <= 0 || settings.HttpPort > ushort.MaxValue || settings.HttpPort == settings.SocksPort)
            {
                settings.HttpPort = settings.SocksPort == 10809 ? 10808 : 10809;
            }

            // Null strings become empty, so callers and ParseTimestamp never receive null from
            // these properties.
            settings.SelectedServerId ??= "";
            settings.SelectedServerName ??= "";
            settings.SelectedServerCountryCode ??= "";
            settings.QuotaLockExpiresAt ??= "";
            settings.LastUpdatedUtc ??= "";
        }
    }

    public sealed class ConnectionHistoryEntry
    {
        [JsonPropertyName("endedAtUtc")]
        public DateTime EndedAtUtc { get; init; }

        [JsonPropertyName("durationSeconds")]
        public long DurationSeconds { get; init; }

        [JsonPropertyName("downloadBytes")]
        public long DownloadBytes { get; init; }

        [JsonPropertyName("uploadBytes")]
        public long UploadBytes { get; init; }

        [JsonPropertyName("serverName")]
        public string? ServerName { get; init; }

        /// <summary>
        /// Derived on each read and excluded from the file, so it cannot drift from the two stored
        /// counts.
        /// </summary>
        [JsonIgnore]
        public long TotalBytes => DownloadBytes + UploadBytes;
    }

    public sealed class ConnectionHistoryTotals
    {
        public int SessionCount { get; init; }
        public long DownloadBytes { get; init; }
        public long UploadBytes { get; init; }

        public long TotalBytes => DownloadBytes + UploadBytes;
    }

    public static class ConnectionHistoryStore
    {
        /// <summary>
        /// Serializes file access inside this process only; every public member that touches the
        /// file goes through this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltaDor", "Data");
        private static readonly string FilePath = Path.Combine(DirectoryPath, "connection-history.json");
        private static readonly TimeSpan Retention = TimeSpan.FromDays(7);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true
        };

        public static void Record(ConnectionHistoryEntry entry)
        {
            // Sessions with no traffic in either direction are not stored.
            if (entry.DownloadBytes <= 0 && entry.UploadBytes <= 0)
            {
                return;
            }

            lock (SyncRoot)
            {
                // A history that cannot be read now is not overwritten with this entry alone.
                var items = LoadUnsafe();
                if (items is null)
                {
                    return;
                }

                items.Add(entry);
                // The filter runs after the add, so an entry whose EndedAtUtc is already older
                // than seven days is dropped at once and not kept.
                SaveUnsafe(FilterRecent(items));
            }
        }

        /// <summary>
        /// Returns entries newest first. Expired entries are pruned here as a side effect, not on a
        /// timer.
        /// </summary>
        public static List<ConnectionHistoryEntry> All()
        {
            lock (SyncRoot)
            {
                var items = LoadUnsafe() ?? new List<ConnectionHistoryEntry>();
                var recent = FilterRecent(items);
                // Writes back only when pruning removed something, which avoids rewriting the file
                // on every read.
                if (recent.Count != items.Count)
                {
                    SaveUnsafe(recent);
                }

                return recent.OrderByDescending(e => e.EndedAtUtc).ToList();
            }
        }

        /// <summary>
        /// Both sums come from one snapshot returned by All, so SessionCount and the byte totals
        /// always describe the same entries.
        /// </summary>
        public static ConnectionHistoryTotals WeeklyTotals()
        {
            var items = All();
            return new ConnectionHistoryTotals
            {
                SessionCount = items.Count,
                DownloadBytes = items.Sum(e => e.DownloadBytes),
                UploadBytes = items.Sum(e => e.UploadBytes)
            };
        }

        public static void Clear()
        {
            lock (SyncRoot)
            {
                SaveUnsafe(new List<ConnectionHistoryEntry>());
            }
        }

        private static List<ConnectionHistoryEntry> FilterRecent(List<ConnectionHistoryEntry> items)
        {
            var cutoff = DateTime.UtcNow - Retention;
            // The cutoff is inclusive: an entry that ended exactly seven days ago is kept.
            return items.Where(e => e.EndedAtUtc >= cutoff).ToList();
        }

        /// <summary>
        /// There are three outcomes: a missing file gives an empty list, malformed JSON gives an
        /// empty list, and any other read error gives null, which Record uses to skip writing.
        /// </summary>
        private static List<ConnectionHistoryEntry>? LoadUnsafe()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new List<ConnectionHistoryEntry>();
                }

                var json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<List<ConnectionHistoryEntry>>(json, JsonOptions) ?? new List<ConnectionHistoryEntry>();
            }
            catch (JsonException)
            {
                // Unparsable content is treated as empty, so the next Record replaces it with a
                // fresh list.
                return new List<ConnectionHistoryEntry>();
            }
            catch
            {
                // The file exists but cannot be read now, for example while it is locked.
                return null;
            }
        }

        /// <summary>
        /// Failures are swallowed, so history writes are best effort and never throw to the caller;
        /// the temporary file and move keep a partial write from replacing the old file.
        /// </summary>
        private static void SaveUnsafe(List<ConnectionHistoryEntry> items)
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                var json = JsonSerializer.Serialize(items, JsonOptions);
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, json);
                File.Move(temp, FilePath, overwrite: true);
            }
            catch
            {
            }
        }
    }
}
