/*
 * Walks each root, whether a single file or a folder tree, in ordinal name order. It filters out
 * files by name, extension, size and the DICM mark, and reads the headers of the rest. Headers
 * that carry a series UID go into a ScanResult, and the counters count files seen, files skipped
 * and folders that could not be read. Progress is reported every 25 files and once at the end. On
 * cancellation the partial result comes back with Cancelled set and no final report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Cine.Core.Dicom;

/// <summary>
/// フォルダを走査して DICOM を集める。
/// </summary>
public static class DicomScanner
{
	/// <summary>
	/// File names and extensions are compared without regard to case.
	/// </summary>
	private static readonly HashSet<string> IgnoredFileNames = new(StringComparer.OrdinalIgnoreCase)
	{
		"DICOMDIR",
		"AUTORUN.INF",
		"THUMBS.DB",
		".DS_STORE"
	};

	private static readonly HashSet<string> IgnoredExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		".exe", ".dll", ".ini", ".txt", ".html", ".htm", ".pdf", ".zip", ".png", ".jpg", ".jpeg", ".gif",
		".mp4", ".js", ".css", ".xml", ".json", ".log", ".bat", ".cmd", ".py", ".md"
	};

	public static ScanResult Scan(IEnumerable<string> roots, IProgress<ScanProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		var result = new ScanResult();
		int reportEvery = 25;
		foreach (var root in roots)
		{
			foreach (var file in EnumerateFiles(root, result))
			{
				if (cancellationToken.IsCancellationRequested)
				{
					result.Cancelled = true;
					return result;
				}

				result.FilesSeen++;
				// Skipped counts both filtered files and files whose header fails to read or has
				// no series UID.
				if (!LooksWorthOpening(file))
				{
					result.Skipped++;
				}
				else
				{
					var header = DicomHeader.TryRead(file);
					if (header is null || string.IsNullOrEmpty(header.SeriesUid))
					{
						result.Skipped++;
					}
					else
					{
						// Headers of unsupported formats are still added and also counted by
						// format name.
						result.Headers.Add(header);
						if (!header.TransferSyntax.IsSupported)
						{
							// 理由付きで数えます。黙って取り除くとユーザーが扱いを判断できません。
							string label = header.TransferSyntax.DisplayName;
							result.UnsupportedByFormat[label] =
								result.UnsupportedByFormat.GetValueOrDefault(label) + 1;
						}
					}
				}

				// CurrentFolder is the directory of the file just handled.
				if (progress is not null && result.FilesSeen % reportEvery == 0)
					progress.Report(new ScanProgress(result.FilesSeen, result.Headers.Count,
						result.Skipped, Path.GetDirectoryName(file)));
			}
		}
		progress?.Report(new ScanProgress(result.FilesSeen, result.Headers.Count, result.Skipped, null));
		return result;
	}

	/// <summary>拡張子なしで保存された DICOM を拾うための判定。DICM の印か拡張子で見分ける。</summary>
	private static bool LooksWorthOpening(string path)
	{
		string name = Path.GetFileName(path);
		if (IgnoredFileNames.Contains(name)) return false;
		string ext = Path.GetExtension(path);
		if (ext.Length > 0 && IgnoredExtensions.Contains(ext)) return false;
		try
		{
			var info = new FileInfo(path);
			// Files under 256 bytes, or whose length cannot be read, are not opened.
			if (info.Length < 256) return false;
		}
		catch
		{
			return false;
		}
		// A DICM mark accepts any extension not on the ignored list; without it only extensionless
		// and .dcm files are tried.
		if (DicomHeader.HasDicmPreamble(path)) return true;
		// 印がなくても拡張子なしか .dcm なら開いてみる
		return ext.Length == 0 || ext.Equals(".dcm", StringComparison.OrdinalIgnoreCase);
	}

	private static IEnumerable<string> EnumerateFiles(string root, ScanResult result)
	{
		// A root that is a file is yielded once and still goes through LooksWorthOpening.
		if (File.Exists(root))
		{
			yield return root;
			yield break;
		}
		// A root that does not exist yields nothing and is not counted as unreadable.
		if (!Directory.Exists(root)) yield break;

		var stack = new Stack<string>();
		stack.Push(root);
		while (stack.Count > 0)
		{
			string current = stack.Pop();
			string[] files;
			// When a folder's files cannot be listed, it is counted and its subfolders are never
			// visited, so each folder is counted at most once.
			try { files = Directory.GetFiles(current); }
			catch
			{
				result.UnreadableFolders++;
				continue;
			}
			// A folder's own files come before any subfolder's files.
			Array.Sort(files, StringComparer.Ordinal);
			foreach (var file in files) yield return file;

			try
			{
				string[] dirs = Directory.GetDirectories(current);
				Array.Sort(dirs, StringComparer.Ordinal);
				// 逆順に積んで、名前順に辿る。
				for (int i = dirs.Length - 1; i >= 0; i--) stack.Push(dirs[i]);
			}
			catch
			{
				result.UnreadableFolders++;
			}
		}
	}
}
