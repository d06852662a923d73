// Stand-in for DynaZip's CDUnZipNET (unzip component), written from its callers in DraraNia:
// setting ActionDZ to DUZACT_UnzipAll extracts the entries of ZIPFile that match Filespec into
// Destination with System.IO.Compression, and ErrorCode tells how it went.
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

public class CDUnZipNET : IDisposable
{
	public enum DUZACTION { DUZACT_UnzipAll }

	public enum UNZIPSUBOPTION { UZPUNZIP }

	public enum UNZIPRESPONSE { UZR_OK, UZR_NOFILE, UZR_IOERROR }

	public bool QuietFlag { get; set; }
	public string ZIPFile { get; set; }
	/// <summary>Wildcard the entries' file names must match.</summary>
	public string Filespec { get; set; }
	/// <summary>Also takes entries in folders of the archive.</summary>
	public bool RecurseFlag { get; set; }
	public bool OverwriteFlag { get; set; }
	public string Destination { get; set; }
	public UNZIPSUBOPTION UnzipSubOptions { get; set; }
	public UNZIPRESPONSE ErrorCode { get; private set; }

	/// <summary>Setting the action runs it at once.</summary>
	public DUZACTION ActionDZ
	{
		set
		{
			try
			{
				ErrorCode = UnzipAll();
			}
			catch (Exception)
			{
				ErrorCode = UNZIPRESPONSE.UZR_IOERROR;
			}
		}
	}

	private UNZIPRESPONSE UnzipAll()
	{
		if (string.IsNullOrEmpty(ZIPFile) || !File.Exists(ZIPFile))
			return UNZIPRESPONSE.UZR_NOFILE;
		Regex spec = new Regex("^" + Regex.Escape(string.IsNullOrEmpty(Filespec) ? "*" : Filespec).Replace("\\*", ".*").Replace("\\?", ".") + "$",
			RegexOptions.IgnoreCase);
		using (ZipArchive archive = ZipFile.OpenRead(ZIPFile))
		{
			foreach (ZipArchiveEntry entry in archive.Entries)
			{
				string name = entry.FullName.Replace('\\', '/');
				if (name.EndsWith("/") || (!RecurseFlag && name.Contains("/")))
					continue;
				// "*.*" also matches names without a dot, as in file searches.
				if (!spec.IsMatch(entry.Name) && !(Filespec == "*.*"))
					continue;
				string target = Path.Combine(Destination, name.Replace('/', Path.DirectorySeparatorChar));
				if (File.Exists(target) && !OverwriteFlag)
					continue;
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				entry.ExtractToFile(target, true);
			}
		}
		return UNZIPRESPONSE.UZR_OK;
	}

	public void Dispose()
	{
	}
}
