/*
 * Builds a zipped diagnostics bundle for support and puts it on the user's desktop. CreateAsync
 * runs several Windows networking and service commands in parallel through RunCommandAsync. It
 * writes their output, together with runtime and process details, into a report, and copies the
 * tails of known log files with CollectTextFile. Everything is staged in a unique temp folder,
 * zipped beside it, and moved to the desktop. Temp files are removed whether or not this succeeds.
 * Collected text passes through AppLog.Sanitize before it is written, and each source is capped at
 * MaxCollectedTextChars.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace BelriRel.App.Services;

internal static class DiagnosticBundleService
{
    /// <summary>
    /// Limit for each collected source. RunCommandAsync counts it in characters, while
    /// CollectTextFile uses it as a byte offset from the end of the file.
    /// </summary>
    private const int MaxCollectedTextChars = 2 * 1024 * 1024;
    /// <summary>
    /// Per-command limit, linked to the caller's token. When it expires, only the command that
    /// timed out is killed, and it is reported as a timeout instead of failing the bundle.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Returns the full path of the moved zip. Cancellation through token can surface as
    /// OperationCanceledException from the commands or from the check before zipping.
    /// </summary>
    public static async Task<string> CreateAsync(CancellationToken token)
    {
        var tempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "BELRIREL-diagnostics-" + Guid.NewGuid().ToString("N")));
        var tempBase = Path.GetFullPath(Path.GetTempPath());
        // Makes sure the combined path still resolves under the temp directory before anything is
        // created or later deleted recursively.
        if (!tempRoot.StartsWith(tempBase, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Некорректный временный путь диагностики.");
        Directory.CreateDirectory(tempRoot);
        // The zip sits next to the staging folder, not inside it, so CreateFromDirectory does not
        // try to include its own output.
        var tempZip = tempRoot + ".zip";
        try
        {
            var commands = new[]
            {
                new CommandSpec("ipconfig /all", "ipconfig.exe", "/all"),
                new CommandSpec("route print", "route.exe", "print"),
                new CommandSpec("IPv4 interfaces", "netsh.exe", "interface", "ipv4", "show", "subinterfaces"),
                new CommandSpec("DNS servers", "netsh.exe", "interface", "ip", "show", "dnsservers"),
                new CommandSpec("WinHTTP proxy", "netsh.exe", "winhttp", "show", "proxy"),
                new CommandSpec("EVLAVO service", "sc.exe", "queryex", "BelriRelService"),
                new CommandSpec("Windows services", "sc.exe", "query", "type=", "service", "state=", "all"),
                new CommandSpec("DNS relay probe", "nslookup.exe", "telegram.org", "127.0.0.54"),
            };
            // Commands run concurrently. WhenAll keeps the array order, so report sections follow
            // the commands list. RunCommandAsync turns every error except cancellation into text,
            // so this await only throws on cancellation.
            var outputs = await Task.WhenAll(commands.Select(spec => RunCommandAsync(spec, token)));
            var report = new StringBuilder();
            report.AppendLine("BELRIREL Windows diagnostic bundle");
            report.AppendLine($"Created UTC: {DateTime.UtcNow:O}");
            report.AppendLine($"App version: {GetVersion()}");
            report.AppendLine($"OS: {RuntimeInformation.OSDescription}");
            report.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}");
            report.AppendLine($"Architecture: process={RuntimeInformation.ProcessArchitecture}, OS={RuntimeInformation.OSArchitecture}");
            report.AppendLine($"64-bit OS/process: {Environment.Is64BitOperatingSystem}/{Environment.Is64BitProcess}");
            report.AppendLine();
            report.AppendLine("Processes:");
            AppendProcess(report, "BelriRel.App");
            AppendProcess(report, "BelriRel.Agent");
            AppendProcess(report, "BelriRel.Service");
            report.AppendLine();
            foreach (var (title, output) in outputs)
            {
                report.AppendLine("===== " + title + " =====");
                report.AppendLine(output);
                report.AppendLine();
            }
            // Command outputs were already sanitized individually. The whole report, including
            // headers and process lines, goes through Sanitize again.
            await File.WriteAllTextAsync(Path.Combine(tempRoot, "diagnostics.txt"), AppLog.Sanitize(report.ToString()), new UTF8Encoding(false), token);

            // Missing files are skipped silently and read failures are only logged, so the bundle
            // holds whichever of these logs exist.
            CollectTextFile(AppLog.LogPath, Path.Combine(tempRoot, "app.log"));
            CollectTextFile(AppLog.LogPath + ".1", Path.Combine(tempRoot, "app.log.1"));
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            CollectTextFile(Path.Combine(programData, "BELRIREL", "logs", "service-v3.log"), Path.Combine(tempRoot, "service-v3.log"));
            CollectTextFile(Path.Combine(programData, "BELRIREL", "logs", "service-v3.log.1"), Path.Combine(tempRoot, "service-v3.log.1"));
            CollectTextFile(Path.Combine(programData, "BELRIREL", "logs", "split-tunnel.log"), Path.Combine(tempRoot, "split-tunnel.log"));
            CollectTextFile(Path.Combine(programData, "BELRIREL", "qwdtt-v3", "stderr.log"), Path.Combine(tempRoot, "qwdtt-v3-stderr.log"));
            CollectTextFile(Path.Combine(programData, "BELRIREL", "qwdtt-v3", "stdout.log"), Path.Combine(tempRoot, "qwdtt-v3-stdout.log"));
            CollectTextFile(Path.Combine(programData, "BELRIREL", "qwdtt-v3", "tun2socks.log"), Path.Combine(tempRoot, "qwdtt-v3-tun2socks.log"));
            CollectTextFile(Path.Combine(AppContext.BaseDirectory, "manifest.json"), Path.Combine(tempRoot, "manifest.json"));

            // CollectTextFile ignores the token, so this is the last point where cancellation
            // stops the bundle before the zip and move.
            token.ThrowIfCancellationRequested();
            ZipFile.CreateFromDirectory(tempRoot, tempZip, CompressionLevel.Optimal, false);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Falls back to Documents when no desktop folder path is reported.
            if (string.IsNullOrWhiteSpace(desktop)) desktop = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            Directory.CreateDirectory(desktop);
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The prefix is 21 characters, the stamp 15 and the dash 1, for 37. Cutting the string
            // to 44 therefore keeps the first 7 hex digits of the 32-digit GUID, which makes name
            // collisions within the same second unlikely.
            var destination = Path.Combine(desktop, $"BELRIREL-Diagnostics-{stamp}-{Guid.NewGuid():N}".Substring(0, 44) + ".zip");
            File.Move(tempZip, destination);
            AppLog.Info("Diagnostic bundle created: " + Path.GetFileName(destination));
            Reveal(destination);
            return destination;
        }
        finally
        {
            // Runs on both success and failure. After a successful move tempZip no longer exists,
            // so only the folder is deleted. Cleanup errors are logged so they never replace the
            // original exception or the result.
            try
            {
                if (File.Exists(tempZip)) File.Delete(tempZip);
                if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
            }
            catch (Exception ex)
            {
                AppLog.Warning("Could not remove diagnostic temporary files.", ex);
            }
        }
    }

    /// <summary>
    /// ToString(3) gives major.minor.build, and the result is "unknown" when the assembly carries
    /// no version.
    /// </summary>
    private static string GetVersion() =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? "unknown";

    /// <summary>
    /// Lists every instance of the named process, or a "not running" line, and disposes all
    /// returned Process objects even if reading one of them throws.
    /// </summary>
    private static void AppendProcess(StringBuilder report, string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        try
        {
            if (processes.Length == 0)
            {
                report.AppendLine($"- {processName}: not running");
                return;
            }
            foreach (var process in processes)
                report.AppendLine($"- {processName}: pid={process.Id}, responding={process.Responding}");
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    private sealed record CommandSpec(string Title, string FileName, params string[] Arguments);

    /// <summary>
    /// Always returns a title and text for the report. A failure to launch or read becomes the
    /// exception message, and only cancellation by the caller propagates.
    /// </summary>
    private static async Task<(string Title, string Output)> RunCommandAsync(CommandSpec spec, CancellationToken token)
    {
        try
        {
            var start = new ProcessStartInfo(spec.FileName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in spec.Arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить " + spec.FileName + ".");
            // Both streams are drained before waiting for exit, so a command that fills one pipe
            // cannot block while the other is still awaited.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(CommandTimeout);
            // The when filter separates the per-command timeout from caller cancellation. A
            // timeout kills the process tree and returns a note, while caller cancellation
            // rethrows.
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                try { process.Kill(true); }
                catch { /* The process may exit between checks. */ }
                return (spec.Title, $"Timed out after {CommandTimeout.TotalSeconds:0} seconds.");
            }
            var output = await stdout;
            var error = await stderr;
            var text = string.IsNullOrWhiteSpace(error) ? output : output + Environment.NewLine + "STDERR:" + Environment.NewLine + error;
            // Keeps the last 2 MiB characters, on the basis that the end of long output is the
            // most recent.
            if (text.Length > MaxCollectedTextChars)
                text = "<truncated>" + Environment.NewLine + text[^MaxCollectedTextChars..];
            return (spec.Title, AppLog.Sanitize(text.Trim()));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (spec.Title, AppLog.Sanitize(ex.Message));
        }
    }

    /// <summary>
    /// Copies at most the last MaxCollectedTextChars bytes of a log. FileShare.ReadWrite | Delete
    /// lets it read files that are still open for writing or rotation.
    /// </summary>
    private static void CollectTextFile(string source, string destination)
    {
        if (!File.Exists(source)) return;
        try
        {
            using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // For example, a 3 MiB log is read from offset 1 MiB, while a file smaller than the
            // limit is read whole from 0.
            var start = Math.Max(0, stream.Length - MaxCollectedTextChars);
            stream.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            var text = reader.ReadToEnd();
            // When reading starts mid-file, everything up to the first newline is dropped, because
            // it may be a partial line or a split UTF-8 character. If no newline is found, the
            // text becomes empty apart from the marker.
            if (start > 0)
            {
                var newline = text.IndexOf('\n');
                text = (newline < 0 ? string.Empty : text[(newline + 1)..]);
                text = "<truncated>" + Environment.NewLine + text;
            }
            File.WriteAllText(destination, AppLog.Sanitize(text), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            AppLog.Warning("Could not collect diagnostic log " + Path.GetFileName(source) + ".", ex);
        }
    }

    private static void Reveal(string path)
    {
        try
        {
            // /select opens Explorer with the new zip highlighted. The path is quoted so spaces in
            // the desktop path survive. Failure only logs, since the bundle already exists.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warning("Could not reveal diagnostic bundle in Explorer.", ex);
        }
    }
}
