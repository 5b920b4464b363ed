/*
 * Persists three tray-behaviour flags as JSON under the user's local application data folder and
 * manages the Run registry value that starts the executable at sign-in. Each save reads the
 * current file, changes one flag and writes the whole object to a temporary file, which is then
 * moved over the settings file. Loading does not throw: a missing, unreadable or malformed file
 * yields defaults with all three flags true. Startup detection parses the stored command and
 * compares its executable path with this process's path.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace BelriRel.App.Services;

/// <summary>
/// Stores the non-secret interface preferences of the desktop application. The startup
/// setting uses the current-user Run key, so enabling it never requires elevation.
/// </summary>
internal sealed class DesktopPreferencesService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "BELRIREL";
    private readonly string _settingsPath;
    private readonly string _executablePath;

    /// <summary>
    /// When the process path is unavailable, this falls back to a fixed file name in the
    /// application base directory.
    /// </summary>
    public DesktopPreferencesService()
        : this(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BELRIREL",
                "v3",
                "settings.json"),
            Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "BelriRel.App.exe"))
    {
    }

    /// <summary>
    /// Both paths are made absolute here, so the Run command is written with a full path and
    /// comparisons use full paths.
    /// </summary>
    internal DesktopPreferencesService(string settingsPath, string executablePath)
    {
        _settingsPath = Path.GetFullPath(settingsPath);
        _executablePath = Path.GetFullPath(executablePath);
    }

    public DesktopPreferencesSnapshot Load()
    {
        var preferences = LoadPreferences();
        return new DesktopPreferencesSnapshot(
            preferences.CloseToTray,
            preferences.MinimizeToTray,
            preferences.ShowConnectionNotifications);
    }

    public void SaveCloseToTray(bool closeToTray) => UpdatePreferences(preferences => preferences.CloseToTray = closeToTray);

    public void SaveMinimizeToTray(bool minimizeToTray) => UpdatePreferences(preferences => preferences.MinimizeToTray = minimizeToTray);

    public void SaveConnectionNotifications(bool enabled) => UpdatePreferences(preferences => preferences.ShowConnectionNotifications = enabled);

    private DesktopPreferences LoadPreferences()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new DesktopPreferences();
            }

            // A JSON literal null deserializes to null and is treated the same as a missing file.
            return JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(_settingsPath)) ?? new DesktopPreferences();
        }
        catch (Exception ex)
        {
            // Any failure, including malformed JSON or an access error, is logged and replaced by
            // defaults instead of being passed to the caller.
            AppLog.Warning("Desktop preferences could not be loaded; defaults are active.", ex);
            return new DesktopPreferences();
        }
    }

    private void UpdatePreferences(Action<DesktopPreferences> update)
    {
        // Starting from what is already stored, or from defaults, means saving one flag keeps the
        // other two unchanged.
        var preferences = LoadPreferences();
        update(preferences);

        var directory = Path.GetDirectoryName(_settingsPath)
            ?? throw new InvalidOperationException("Папка настроек недоступна.");
        Directory.CreateDirectory(directory);

        // A GUID-based name in the target's own directory avoids clashes between saves and keeps
        // the later move within one folder.
        var temporaryPath = Path.Combine(directory, $".settings-{Guid.NewGuid():N}.tmp");
        try
        {
            var json = JsonSerializer.Serialize(preferences);
            File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
            // The content is fully written before the move, so a failed write leaves the existing
            // settings file untouched.
            File.Move(temporaryPath, _settingsPath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary file no longer exists and this delete has
                // nothing to remove; after a failure it removes the leftover file.
                File.Delete(temporaryPath);
            }
            catch
            {
                // The replacement has already committed or failed with the original exception.
            }
        }
    }

    public bool IsLaunchAtSignInEnabled()
    {
        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = runKey?.GetValue(RunValueName) as string;
            // A missing key, a missing value or a non-string value gives null, which counts as not
            // enabled.
            return CommandTargetsCurrentExecutable(value);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Windows startup preference could not be read.", ex);
            return false;
        }
    }

    public void SetLaunchAtSignIn(bool enabled)
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("Раздел автозапуска Windows недоступен.");

        if (enabled)
        {
            // The quotes keep a path containing spaces intact, and --minimized is passed to the
            // program when it starts at sign-in.
            runKey.SetValue(RunValueName, $"\"{_executablePath}\" --minimized", RegistryValueKind.String);
            return;
        }

        // Disabling does nothing when the value is already absent.
        runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Takes the executable part of a Run command and compares its full path with this process's
    /// path, ignoring case; a quoted command yields the text between the first two quotes, and an
    /// unquoted one is cut at its first space.
    /// </summary>
    private bool CommandTargetsCurrentExecutable(string? command)
    {
        command = command?.Trim();
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        string executable;
        if (command[0] == '"')
        {
            var closingQuote = command.IndexOf('"', 1);
            // A missing closing quote gives -1 and an empty pair of quotes gives 1, and both are
            // treated as not pointing to this executable.
            if (closingQuote <= 1)
            {
                return false;
            }

            executable = command[1..closingQuote];
        }
        else
        {
            var separator = command.IndexOf(' ');
            executable = separator < 0 ? command : command[..separator];
        }

        try
        {
            // If GetFullPath rejects the extracted text, the catch below returns false instead of
            // throwing.
            return string.Equals(Path.GetFullPath(executable), _executablePath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private sealed class DesktopPreferences
    {
        /// <summary>
        /// These initializers apply both to a new object and to properties that are absent from an
        /// existing JSON file.
        /// </summary>
        public bool CloseToTray { get; set; } = true;
        public bool MinimizeToTray { get; set; } = true;
        public bool ShowConnectionNotifications { get; set; } = true;
    }
}

internal sealed record DesktopPreferencesSnapshot(
    bool CloseToTray,
    bool MinimizeToTray,
    bool ShowConnectionNotifications);
