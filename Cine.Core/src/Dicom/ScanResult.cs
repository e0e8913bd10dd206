/*
 * Collects the headers and counters that DicomScanner.Scan fills in.
 */
using System;
using System.Collections.Generic;

namespace Cine.Core.Dicom;

/// <summary>フォルダ走査の結果。</summary>
public sealed class ScanResult
{
	public int FilesSeen { get; set; }
	public int Skipped { get; set; }
	public int UnreadableFolders { get; set; }
	public bool Cancelled { get; set; }
	/// <summary>
	/// Also holds headers of unsupported formats, which are counted again in UnsupportedByFormat.
	/// </summary>
	public List<DicomHeader> Headers { get; } = new();

	/// <summary>未対応の形式ごとの件数（キーは形式の表示名）。</summary>
	public Dictionary<string, int> UnsupportedByFormat { get; } = new(StringComparer.Ordinal);
}
