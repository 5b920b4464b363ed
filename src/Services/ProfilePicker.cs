/*
 * Lets the user choose an AmneziaWG .conf file and turns it into an ImportedProfile. The content
 * must pass size and shape checks first, and a rejection throws InvalidDataException with a
 * user-facing message.
 */
using BelriRel.App.Models;
using Microsoft.Win32;

namespace BelriRel.App.Services;

internal static class ProfilePicker
{
    /// <summary>
    /// Returns null when the dialog is cancelled. Any other rejection is thrown, not returned.
    /// </summary>
    public static async Task<ImportedProfile?> PickAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Выберите конфиг AmneziaWG",
            Filter = "Конфиги AmneziaWG (*.conf)|*.conf|Все файлы (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        if (dialog.ShowDialog() != true)
            return null;

        var info = new FileInfo(dialog.FileName);
        // The byte length is checked before reading, so large files are never loaded. Character
        // length is checked again after reading, because the file may have changed in between.
        if (info.Length > 16 * 1024)
            throw new InvalidDataException("Конфиг слишком большой.");

        var config = await File.ReadAllTextAsync(dialog.FileName);
        if (config.Length > 16 * 1024)
            throw new InvalidDataException("Конфиг слишком большой.");
        // Content beginning with '{' is JSON, which this importer refuses with a message that such
        // profiles come from the account.
        if (config.TrimStart().StartsWith('{'))
            throw new InvalidDataException("Профиль Обхода БС загружается из аккаунта автоматически.");
        // Both section headers must appear, in any letter case. This is only a shape check; the
        // config is not otherwise parsed.
        if (!config.Contains("[Interface]", StringComparison.OrdinalIgnoreCase) ||
            !config.Contains("[Peer]", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Файл не похож на конфиг AmneziaWG.");
        }

        var name = Path.GetFileNameWithoutExtension(dialog.FileName).Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = "EVLAVO-Windows";

        // Each import gets a fresh 32-hex-digit id, so picking the same file twice produces two
        // separate profiles of type "awg".
        return new ImportedProfile(Guid.NewGuid().ToString("N"), name, config, "awg");
    }
}
