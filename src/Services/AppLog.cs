using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BelriRel.App.Services;

/// <summary>
/// Writes redacted, timestamped entries to a single log file under local app data, folds identical
/// repeats into a count, and rolls the file over to one backup when it grows too large.
/// </summary>
internal static class AppLog
{
    /// <summary>
    /// This is 2 MiB. The size is checked before each write, so the file can pass the limit by one
    /// entry before it rotates.
    /// </summary>
    private const long MaxLogBytes = 2L * 1024 * 1024;
    /// <summary>
    /// An entry that matches the last written one within this span is counted instead of written.
    /// </summary>
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(30);
    private static readonly object Sync = new();
    /// <summary>
    /// Keeps the key and separator through the key group and replaces only the value, so
    /// "password=abc123" becomes "password=&lt;redacted&gt;". Every pattern has a 200 ms timeout,
    /// which Sanitize handles.
    /// </summary>
    private static readonly Regex SensitiveAssignment = new(
        """(?im)(?<key>["']?(?:private[_ -]?key|preshared[_ -]?key|password|token|authorization|secret(?:[_ -]?key)?)["']?\s*[:=]\s*)(?<value>["'][^\r\n"']*["']|[^\s,;]+)""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));
    private static readonly Regex BearerToken = new(
        """(?i)\bBearer\s+[A-Za-z0-9._~+/-]+=*""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Replaces the whole link up to the next whitespace, not just part of it.
    /// </summary>
    private static readonly Regex VpnUri = new(
        """(?i)\b(?:vless|vmess|trojan|ss|hysteria2|hy2)://\S+""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));
    private static readonly Regex SensitiveQuery = new(
        """(?i)(?<key>[?&](?:token|key|secret)=)[^&\s]+""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// This state is shared by all callers and is read or changed only while holding the lock on
    /// Sync.
    /// </summary>
    private static string _lastFingerprint = string.Empty;
    private static DateTime _lastWrittenUtc;
    private static int _suppressedDuplicates;

    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BELRIREL",
        "v3",
        "logs");

    public static string LogPath => Path.Combine(LogDirectory, "app.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warning(string message, Exception? exception = null) => Write("WARN", message, exception);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        try
        {
            var sanitized = BearerToken.Replace(value, "Bearer <redacted>");
            sanitized = SensitiveAssignment.Replace(sanitized, "${key}<redacted>");
            sanitized = VpnUri.Replace(sanitized, "<redacted-vpn-uri>");
            return SensitiveQuery.Replace(sanitized, "${key}<redacted>");
        }
        catch (RegexMatchTimeoutException)
        {
            return "<log entry omitted: redaction timeout>";
        }
    }

    private static void Write(string level, string message, Exception? exception = null)
    {
        try
        {
            // The exception text is appended before redaction so it is filtered the same way.
            // Trimming drops messages that are only whitespace.
            var text = Sanitize(exception is null ? message : $"{message}{Environment.NewLine}{exception}").Trim();
            if (text.Length == 0)
                return;

            var timestamp = DateTime.UtcNow;
            // The level is part of the fingerprint, so the same text at INFO and at WARN is not
            // merged.
            var fingerprint = level + "\0" + text;
            lock (Sync)
            {
                // Suppression does not move _lastWrittenUtc. For an entry first written at 0 s, a
                // repeat at 10 s is counted, and a repeat at 35 s is written after "repeated 1
                // time(s)".
                if (string.Equals(fingerprint, _lastFingerprint, StringComparison.Ordinal) &&
                    timestamp - _lastWrittenUtc < DuplicateWindow)
                {
                    _suppressedDuplicates++;
                    return;
                }

                EnsureLogReady();
                // A pending count is written only when the next entry gets through.
                if (_suppressedDuplicates > 0)
                {
                    AppendLine(timestamp, "INFO", $"Previous log entry repeated {_suppressedDuplicates} time(s).");
                    _suppressedDuplicates = 0;
                }

                AppendLine(timestamp, level, text);
                _lastFingerprint = fingerprint;
                _lastWrittenUtc = timestamp;
            }
        }
        catch
        {
            // Logging failures must never make network or VPN operations fail.
        }
    }

    /// <summary>
    /// Only one backup is kept. The old app.log.1 is deleted before app.log is renamed to it, and
    /// the next append starts a new app.log.
    /// </summary>
    private static void EnsureLogReady()
    {
        Directory.CreateDirectory(LogDirectory);
        var path = LogPath;
        if (!File.Exists(path) || new FileInfo(path).Length < MaxLogBytes)
            return;

        var backup = path + ".1";
        File.Delete(backup);
        File.Move(path, backup);
    }

    private static void AppendLine(DateTime timestamp, string level, string text)
    {
        var prefix = $"{timestamp:O} [{level}] [pid:{Environment.ProcessId}] [tid:{Environment.CurrentManagedThreadId}] ";
        // CRLF is changed to LF before splitting so it gives no empty lines. Every line of a stack
        // trace then carries the full prefix.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var builder = new StringBuilder();
        foreach (var line in lines)
            builder.Append(prefix).AppendLine(line);
        // UTF8Encoding(false) writes no byte-order mark.
        File.AppendAllText(LogPath, builder.ToString(), new UTF8Encoding(false));
    }
}
