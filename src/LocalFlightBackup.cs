/*
 * Keeps a plain-text UTF-8 log for each flight on disk until that flight is submitted. CreateNew
 * writes a header and is the only public way to get an instance; the append methods then add ACARS
 * lines, a final report and a submission section to that file under a per-instance lock.
 * FindUnsubmittedBackups works apart from any instance: it scans the current and legacy backup
 * folders, skips files that carry a submission marker, and reads header values back by their line
 * prefixes. The labels CreateNew writes and the prefixes used for reading must therefore stay in
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvneRio
{
    public class LocalFlightBackup
    {
        public string FilePath { get; private set; }
        /// <summary>
        /// Serialises WriteRaw calls made through this instance.
        /// </summary>
        private readonly object syncRoot = new object();

        private LocalFlightBackup(string filePath)
        {
            FilePath = filePath;
        }

        public static string BackupRoot
        {
            get
            {
                return Path.Combine(AppConstants.LocalDataRoot, "FlightBackups");
            }
        }

        private static string LegacyBackupRoot
        {
            get
            {
                return Path.Combine(AppConstants.LegacyLocalDataRoot, "FlightBackups");
            }
        }

        /// <summary>
        /// The file name joins a UTC timestamp to the cleaned pilot and flight; e.g. pilot " ab 12
        /// " and flight "XY/123" give a name ending _AB12_XY123.log. The header is written with
        /// append false, so it creates the file or replaces one of the same name.
        /// </summary>
        public static LocalFlightBackup CreateNew(string pilotId, string flightNumber, string departureIcao, string arrivalIcao, string aircraft, string simulator)
        {
            Directory.CreateDirectory(BackupRoot);

            string safeUser = MakeSafeFilePart(pilotId);
            string safeFlight = MakeSafeFilePart(flightNumber);
            string fileName = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + safeUser + "_" + safeFlight + ".log";
            string filePath = Path.Combine(BackupRoot, fileName);

            LocalFlightBackup backup = new LocalFlightBackup(filePath);
            StringBuilder header = new StringBuilder();
            header.AppendLine(AppConstants.AppName.ToUpperInvariant() + " - LOCAL FLIGHT BACKUP");
            header.AppendLine("==========================================");
            header.AppendLine("Created UTC: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            header.AppendLine("Pilot: " + NullDash(pilotId));
            header.AppendLine("Flight: " + NullDash(flightNumber));
            header.AppendLine("Route: " + NullDash(departureIcao) + " -> " + NullDash(arrivalIcao));
            header.AppendLine("Aircraft: " + NullDash(aircraft));
            header.AppendLine("Simulator: " + NullDash(simulator));
            // This line is not rewritten later; completion is recognised instead by
            // IsSubmittedContent finding the markers that MarkSubmitted appends.
            header.AppendLine("Status: IN PROGRESS");
            header.AppendLine();
            header.AppendLine("ACARS MESSAGES");
            header.AppendLine("--------------");

            backup.WriteRaw(header.ToString(), false);
            return backup;
        }

        public static List<LocalFlightBackupInfo> FindUnsubmittedBackups()
        {
            List<LocalFlightBackupInfo> result = new List<LocalFlightBackupInfo>();

            // The legacy root is read too, so backups kept there are listed as well;
            // GetBackupRootsForRead avoids scanning one folder twice.
            foreach (string backupRoot in GetBackupRootsForRead())
            {
                if (!Directory.Exists(backupRoot))
                    continue;

                string[] files = Directory.GetFiles(backupRoot, "*.log", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++)
                {
                    string filePath = files[i];
                    try
                    {
                        // The whole file is read once and reused for the submission check, the
                        // header fields and Preview.
                        string content = File.ReadAllText(filePath, Encoding.UTF8);
                        if (IsSubmittedContent(content))
                            continue;

                        FileInfo info = new FileInfo(filePath);
                        result.Add(new LocalFlightBackupInfo
                        {
                            FilePath = filePath,
                            FileName = Path.GetFileName(filePath),
                            CreatedLocal = info.CreationTime,
                            ModifiedLocal = info.LastWriteTime,
                            Pilot = ExtractValue(content, "Pilot:"),
                            Flight = ExtractValue(content, "Flight:"),
                            Route = ExtractValue(content, "Route:"),
                            Aircraft = ExtractValue(content, "Aircraft:"),
                            Preview = content
                        });
                    }
                    catch
                    {
                        // Ignore unreadable backup files.
                    }
                }
            }

            // Newest modification first, across both folders together.
            result.Sort(delegate(LocalFlightBackupInfo a, LocalFlightBackupInfo b)
            {
                return b.ModifiedLocal.CompareTo(a.ModifiedLocal);
            });
            return result;
        }

        /// <summary>
        /// Produces lines such as "[hh:mm:ss UTC] severity  message", with a dash for a missing
        /// severity or message.
        /// </summary>
        public void AppendAcarsMessage(string severity, string message)
        {
            AppendLine("[" + DateTime.UtcNow.ToString("HH:mm:ss") + " UTC] " + NullDash(severity) + "  " + NullDash(message));
        }

        public void AppendLine(string line)
        {
            WriteRaw(NullDash(line) + Environment.NewLine, true);
        }

        public void SaveFinalReport(string finalReport)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("FINAL REPORT SNAPSHOT");
            sb.AppendLine("---------------------");
            sb.AppendLine(NullDash(finalReport));
            WriteRaw(sb.ToString(), true);
        }

        public void MarkSubmitted(string serverResponse)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("SUBMISSION STATUS");
            sb.AppendLine("-----------------");
            sb.AppendLine("Submitted UTC: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Server response: " + NullDash(serverResponse));
            WriteRaw(sb.ToString(), true);
        }

        /// <summary>
        /// The folder is recreated before each write so that a deleted backup directory does not
        /// stop logging; append false truncates the file.
        /// </summary>
        private void WriteRaw(string content, bool append)
        {
            lock (syncRoot)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                if (append)
                    File.AppendAllText(FilePath, content, Encoding.UTF8);
                else
                    File.WriteAllText(FilePath, content, Encoding.UTF8);
            }
        }


        private static IEnumerable<string> GetBackupRootsForRead()
        {
            yield return BackupRoot;

            // The paths are compared case-insensitively, so the legacy folder is yielded only when
            // it is a different folder.
            if (!string.Equals(BackupRoot, LegacyBackupRoot, StringComparison.OrdinalIgnoreCase))
                yield return LegacyBackupRoot;
        }

        /// <summary>
        /// Empty or whitespace content counts as unsubmitted. Either marker, matched
        /// case-insensitively anywhere in the text, marks the file as submitted, and MarkSubmitted
        /// always writes the first one.
        /// </summary>
        private static bool IsSubmittedContent(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return false;

            return content.IndexOf("Submitted UTC:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   content.IndexOf("Server response: OK|", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the trimmed text after the prefix on the first matching line, or a dash when
        /// none matches; e.g. "Route: AAAA -&gt; BBBB" gives "AAAA -&gt; BBBB". The header comes
        /// first in the file, so its line wins over any later line with the same prefix.
        /// </summary>
        private static string ExtractValue(string content, string prefix)
        {
            if (string.IsNullOrWhiteSpace(content))
                return "-";

            using (StringReader reader = new StringReader(content))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(prefix.Length).Trim();
                }
            }

            return "-";
        }

        /// <summary>
        /// Keeps only letters, digits, hyphens and underscores from the trimmed, upper-cased value;
        /// null, whitespace or a value with none of these, such as "/ /", becomes UNKNOWN.
        /// </summary>
        private static string MakeSafeFilePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "UNKNOWN";

            StringBuilder sb = new StringBuilder();
            string clean = value.Trim().ToUpperInvariant();
            for (int i = 0; i < clean.Length; i++)
            {
                char c = clean[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    sb.Append(c);
            }

            if (sb.Length == 0)
                return "UNKNOWN";

            return sb.ToString();
        }

        private static string NullDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
    }

    /// <summary>
    /// A summary of one unsubmitted backup, filled by FindUnsubmittedBackups; Preview holds the
    /// entire file text.
    /// </summary>
    public class LocalFlightBackupInfo
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public DateTime CreatedLocal { get; set; }
        public DateTime ModifiedLocal { get; set; }
        public string Pilot { get; set; }
        public string Flight { get; set; }
        public string Route { get; set; }
        public string Aircraft { get; set; }
        public string Preview { get; set; }

        /// <summary>
        /// List text: local modified time, flight, route and aircraft separated by bullets, with a
        /// dash for blank parts.
        /// </summary>
        public override string ToString()
        {
            return ModifiedLocal.ToString("yyyy-MM-dd HH:mm") + "  •  " + NullDash(Flight) + "  •  " + NullDash(Route) + "  •  " + NullDash(Aircraft);
        }

        private static string NullDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
    }
}
