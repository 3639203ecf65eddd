using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging
{
  /// <summary>
  /// Writes through the program's logger, which the start hands over.
  /// </summary>
  public static class ApplicationLog
  {
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void WriteInfo(string message)
    {
      Logger.LogInformation(message);
    }

    public static void WriteError(Exception exception)
    {
      Logger.LogError(exception, exception.Message);
    }
  }
}
