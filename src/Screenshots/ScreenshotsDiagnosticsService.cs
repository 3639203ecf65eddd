/*
 * Deletes a user's screenshot folder or temporary screenshot folder from disk. Both public methods
 * build the path data folder, then kind, then user id, and run a recursive delete on the thread
 * pool. The data folder is read from configuration once, when the single shared instance is built.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Services;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Server.Screenshots
{
  /// <summary>
  /// A user's screenshots and temporary screenshots are folders named by the user id under
  /// "screenshots" and "temporary-screenshots" in the data folder.
  /// </summary>
  [Service(typeof(ScreenshotsDiagnosticsService))]
  public class ScreenshotsDiagnosticsService
  {
    private readonly string _dataFolder;

    public ScreenshotsDiagnosticsService(IConfiguration configuration)
    {
      _dataFolder = configuration["DataFolder"];
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
      return DeleteFolderAsync("screenshots", userId, cancellationToken);
    }

    public Task DeleteTemporaryScreenshots(int userId, CancellationToken cancellationToken)
    {
      // The int id becomes text, so user 42 maps to the folder temporary-screenshots/42.
      return DeleteFolderAsync("temporary-screenshots", userId.ToString(), cancellationToken);
    }

    private Task DeleteFolderAsync(string kind, string userId, CancellationToken cancellationToken)
    {
      var folder = Path.Combine(_dataFolder, kind, userId);
      // The token only stops a delete that hasn't started yet; once running, the delete finishes.
      return Task.Run(() =>
      {
        // A missing folder is not an error; passing true removes every file and subfolder as well.
        if (Directory.Exists(folder))
          Directory.Delete(folder, true);
      }, cancellationToken);
    }
  }
}
