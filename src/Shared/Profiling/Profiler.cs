using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling
{
  public static class Profiler
  {
    private static readonly ActivitySource _source = new("Server");

    /// <summary>
    /// Starts an activity that ends when it is disposed; null when nobody listens.
    /// </summary>
    public static Activity? Task(string name, string? details = null)
    {
      var activity = _source.StartActivity(name);
      if (details != null)
        activity?.SetTag("details", details);
      return activity;
    }
  }
}
