/*
 * Checks the update flow. The test build sees an update whose version is newer than its own and
 * downloads it while UpdateProgress notifications are recorded. With AppVersion then set to the
 * offered version, the next check finds no update.
 */
using BelriRel.App.Services;

namespace BelriRel.App.Tests;

public sealed class UpdateTests
{
    [Fact]
    public async Task OlderVersion_SeesTheUpdateAndDownloadsItWithProgress_TheCurrentVersionSeesNone()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = Harness.NewViewModel(agent);
        var progress = new List<int>();
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(viewModel.UpdateProgress)) progress.Add(viewModel.UpdateProgress);
        };

        Assert.True(await viewModel.CheckForUpdateAsync(), viewModel.ErrorMessage);
        Assert.True(viewModel.UpdateAvailable);
        Assert.True(Version.Parse(viewModel.UpdateVersion) > Version.Parse(viewModel.AppVersion));

        Assert.True(await viewModel.DownloadUpdateAsync(), viewModel.ErrorMessage);
        // The last recorded value must be 100, and more than one value must be recorded, so
        // progress was reported during the download and not only at the end.
        Assert.Equal(100, progress[^1]);
        Assert.True(progress.Count > 1);
        Assert.EndsWith("100%", viewModel.UpdateProgressMessage);
        Assert.True(File.Exists(viewModel.UpdatePath));
        Assert.Contains(viewModel.UpdatePath, viewModel.StatusMessage);

        // AppVersion now matches the offered version, so the next check must find nothing newer.
        viewModel.AppVersion = viewModel.UpdateVersion;
        Assert.True(await viewModel.CheckForUpdateAsync(), viewModel.ErrorMessage);
        Assert.False(viewModel.UpdateAvailable);
    }
}
