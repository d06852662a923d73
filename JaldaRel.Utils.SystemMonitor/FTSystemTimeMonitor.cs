using System;
using System.Diagnostics;

namespace JaldaRel.Utils.SystemMonitor
{
  /// <summary>
  /// Pause that long loops take between steps, so that the program leaves the processor to others
  /// while it is busy.
  /// </summary>
  public static class FTSystemTimeMonitor
  {
    private static DateTime lastCheck = DateTime.MinValue;
    private static TimeSpan lastProcessorTime;

    /// <summary>
    /// Milliseconds to sleep: 0 while the process used less than half a processor since the last call.
    /// </summary>
    public static int Delay
    {
      get
      {
        DateTime now = DateTime.UtcNow;
        TimeSpan used;
        using (Process current = Process.GetCurrentProcess())
          used = current.TotalProcessorTime;
        double load = (used - lastProcessorTime).TotalMilliseconds / (now - lastCheck).TotalMilliseconds / Environment.ProcessorCount;
        lastCheck = now;
        lastProcessorTime = used;
        return load > 0.5 ? 10 : 0;
      }
    }
  }
}
