using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.FileCaching
{
  /// <summary>
  /// Lists kept as JSON files in the data folder, which the start hands over.
  /// </summary>
  public static class FileCache
  {
    public static string Folder { get; set; }

    public static JsonFileList<CustomWorkTimeSetting> CustomWorkTimeSettings { get; } = new("custom-work-time-settings.json");
  }

  /// <summary>
  /// A custom work time that a user keeps on a timeline.
  /// </summary>
  public class CustomWorkTimeSetting
  {
    public int UserId { get; set; }
    public int TimelineId { get; set; }
  }

  public class JsonFileList<T>
  {
    private readonly string _fileName;
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public JsonFileList(string fileName)
    {
      _fileName = fileName;
    }

    /// <summary>
    /// Removes the matching entries from the file and gives them.
    /// </summary>
    public async Task<List<T>> DeleteAsync(Func<T, bool> match, CancellationToken cancellationToken)
    {
      var path = Path.Combine(FileCache.Folder, _fileName);
      await _fileLock.WaitAsync(cancellationToken);
      try
      {
        if (!File.Exists(path))
          return new List<T>();
        var entries = JsonConvert.DeserializeObject<List<T>>(await File.ReadAllTextAsync(path, cancellationToken)) ?? new List<T>();
        var removed = entries.Where(match).ToList();
        if (removed.Count > 0)
          await File.WriteAllTextAsync(path, JsonConvert.SerializeObject(entries.Except(removed).ToList()), cancellationToken);
        return removed;
      }
      finally
      {
        _fileLock.Release();
      }
    }
  }
}
