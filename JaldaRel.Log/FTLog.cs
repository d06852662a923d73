/*
 * A static logger whose Error and Information overloads all feed Write. Write drops an entry when
 * the configured level is too low or no folder is set, and otherwise appends one timestamped line
 * to a file named after the current day. Any failure while writing is swallowed, so logging never
 * throws to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using JaldaRel.Configuration;

namespace JaldaRel.Log
{
  /// <summary>
  /// Application log: one line per entry in a daily file of FTSettings.AppLogFolder,
  /// written when FTSettings.TraceLevel lets the entry's level through.
  /// </summary>
  public static class FTLog
  {
    /// <summary>
    /// Serialises appends from threads of this process, so that lines do not interleave.
    /// </summary>
    private static readonly object sync = new object();

    public static void Error(string message)
    {
      Error(message, null, null);
    }

    public static void Error(string message, string source, string method)
    {
      Write(TraceLevel.Error, message, source, method);
    }

    public static void Information(string message)
    {
      Information(message, null, null);
    }

    public static void Information(string message, string source, string method)
    {
      Write(TraceLevel.Info, message, source, method);
    }

    private static void Write(TraceLevel level, string message, string source, string method)
    {
      try
      {
        // TraceLevel rises from Off through Error and Warning to Info and Verbose. A setting of
        // Error therefore drops Info entries.
        if (FTSettings.TraceLevel < level || string.IsNullOrEmpty(FTSettings.AppLogFolder))
          return;
        Directory.CreateDirectory(FTSettings.AppLogFolder);
        string file = Path.Combine(FTSettings.AppLogFolder, DateTime.Now.ToString("yyyyMMdd") + ".log");
        // The location is printed only when a source is given, e.g. " [Sync.Run]".
        string where = string.IsNullOrEmpty(source) ? "" : " [" + source + "." + method + "]";
        lock (sync)
          File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + where + " " + message + Environment.NewLine);
      }
      catch
      {
      }
    }
  }
}
