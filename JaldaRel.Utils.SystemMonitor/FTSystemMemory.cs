using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace JaldaRel.Utils.SystemMonitor
{
  /// <summary>
  /// Memory figures of the machine and of a process.
  /// </summary>
  public static class FTSystemMemory
  {
    [StructLayout(LayoutKind.Sequential)]
    private class MEMORYSTATUSEX
    {
      public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
      public uint dwMemoryLoad;
      public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

    /// <summary>
    /// Physical memory of the machine in MB.
    /// </summary>
    public static int TotalPhysicalMemory
    {
      get
      {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
          MEMORYSTATUSEX status = new MEMORYSTATUSEX();
          if (GlobalMemoryStatusEx(status))
            return (int)(status.ullTotalPhys / (1024 * 1024));
        }
        // other systems: "MemTotal:  16384000 kB"
        foreach (string line in File.ReadAllLines("/proc/meminfo"))
          if (line.StartsWith("MemTotal:"))
            return (int)(long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
        return 0;
      }
    }

    /// <summary>
    /// Memory the process uses, in bytes.
    /// </summary>
    public static long GetMemoryUsage(Process process)
    {
      process.Refresh();
      return process.WorkingSet64;
    }
  }
}
