// Stand-in for DynaZip's CDZipNET (zip component), written from its callers in DraraNia:
// setting ActionDZ to DZACTION_ADD packs the files named by ItemList into ZIPFile with
// System.IO.Compression, and ErrorCode tells how it went.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;

public class CDZipNET : IDisposable
{
	public enum DZACTION { DZACTION_ADD }

	public enum ZIPRESPONSE { ZR_OK, ZR_NOFILES, ZR_IOERROR }

	public bool QuietFlag { get; set; }
	public string ZIPFile { get; set; }
	public int WaitSeconds { get; set; }
	/// <summary>Items separated by spaces, each a file, a folder or a path ending in a wildcard, quoted when it holds spaces.</summary>
	public string ItemList { get; set; }
	public bool RecurseFlag { get; set; }
	public bool NoDirectoryNamesFlag { get; set; }
	public bool MessageCallbackFlag { get; set; }
	public ZIPRESPONSE ErrorCode { get; private set; }

	/// <summary>Setting the action runs it at once.</summary>
	public DZACTION ActionDZ
	{
		set
		{
			try
			{
				ErrorCode = Add();
			}
			catch (Exception)
			{
				ErrorCode = ZIPRESPONSE.ZR_IOERROR;
			}
		}
	}

	private ZIPRESPONSE Add()
	{
		string zipPath = Path.GetFullPath(ZIPFile);
		// entry name -> file
		Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (Match m in Regex.Matches(ItemList ?? "", "\"([^\"]*)\"|(\\S+)"))
		{
			string item = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
			string folder = item, pattern = "*";
			if (!Directory.Exists(item))
			{
				folder = Path.GetDirectoryName(item);
				pattern = Path.GetFileName(item);
				if (string.IsNullOrEmpty(folder))
					folder = ".";
			}
			if (!Directory.Exists(folder))
				continue;
			folder = Path.GetFullPath(folder);
			foreach (string file in Directory.GetFiles(folder, pattern, RecurseFlag ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
			{
				string full = Path.GetFullPath(file);
				if (string.Equals(full, zipPath, StringComparison.OrdinalIgnoreCase))
					continue;
				string name = NoDirectoryNamesFlag ? Path.GetFileName(full) : full.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar);
				files[name.Replace(Path.DirectorySeparatorChar, '/')] = full;
			}
		}
		if (files.Count == 0)
			return ZIPRESPONSE.ZR_NOFILES;

		using (FileStream stream = OpenZip(zipPath))
		using (ZipArchive archive = new ZipArchive(stream, stream.Length == 0 ? ZipArchiveMode.Create : ZipArchiveMode.Update))
		{
			foreach (KeyValuePair<string, string> file in files)
			{
				if (archive.Mode == ZipArchiveMode.Update)
				{
					ZipArchiveEntry old = archive.GetEntry(file.Key);
					if (old != null)
						old.Delete();
				}
				ZipArchiveEntry entry = archive.CreateEntry(file.Key);
				entry.LastWriteTime = File.GetLastWriteTime(file.Value);
				// Log files may still be open for writing.
				using (Stream source = new FileStream(file.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (Stream target = entry.Open())
					source.CopyTo(target);
			}
		}
		return ZIPRESPONSE.ZR_OK;
	}

	/// <summary>Waits up to WaitSeconds for another process to release the zip file.</summary>
	private FileStream OpenZip(string zipPath)
	{
		DateTime until = DateTime.Now.AddSeconds(WaitSeconds);
		while (true)
		{
			try
			{
				return new FileStream(zipPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException)
			{
				if (DateTime.Now >= until)
					throw;
				Thread.Sleep(200);
			}
		}
	}

	public void Dispose()
	{
	}
}
