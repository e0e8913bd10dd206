/*
 * Wraps fo-dicom dataset reads so missing or malformed values become null, an empty array or a
 * fallback instead of exceptions. Numbers are parsed from their string form with the invariant
 * culture, so "1.5" reads the same under any locale.
 */
using System;
using System.Globalization;
using FellowOakDicom;

namespace Cine.Core.Dicom;

/// <summary>
/// タグ読み出しの薄いラッパー。読めない値は例外にせず、null や既定値で返す。
/// </summary>
public static class DicomTagReader
{
	public static string? GetString(DicomDataset ds, DicomTag tag)
	{
		try
		{
			// Whitespace-only values count as missing; other values come back trimmed.
			if (ds.TryGetSingleValue<string>(tag, out string? value) && !string.IsNullOrWhiteSpace(value))
				return value.Trim();
		}
		catch
		{
			// 読めないタグは無いものとして扱う
		}
		return null;
	}

	public static string[] GetStrings(DicomDataset ds, DicomTag tag)
	{
		try
		{
			if (ds.TryGetValues<string>(tag, out string[]? values))
				return values;
		}
		catch
		{
			// 読めないタグは無いものとして扱う
		}
		return Array.Empty<string>();
	}

	/// <summary>数値として読む。複数値タグは index で選ぶ。</summary>
	public static double? GetDouble(DicomDataset ds, DicomTag tag, int index = 0)
	{
		var parts = GetStrings(ds, tag);
		// An index past the last value gives null, e.g. index 1 on a tag holding one value.
		if (parts.Length <= index) return null;
		return double.TryParse(parts[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
			? v : null;
	}

	public static int? GetInt(DicomDataset ds, DicomTag tag, int index = 0)
	{
		var d = GetDouble(ds, tag, index);
		// Math.Round rounds halves to even, so 2.5 becomes 2.
		return d.HasValue ? (int)Math.Round(d.Value) : null;
	}

	public static int GetUShort(DicomDataset ds, DicomTag tag, int fallback)
	{
		try
		{
			if (ds.TryGetSingleValue<ushort>(tag, out ushort value))
				return value;
		}
		catch
		{
			// 数値として読めないときは文字列の読み出しに任せる
		}
		// When ushort reading fails, the string form is parsed and rounded, and the fallback is
		// used only if that also fails.
		return GetInt(ds, tag) ?? fallback;
	}

	public static byte[]? GetBytes(DicomDataset ds, DicomTag tag)
	{
		try
		{
			var element = ds.GetDicomItem<DicomElement>(tag);
			// Null when the element is missing or is not a DicomElement.
			return element?.Buffer?.Data;
		}
		catch
		{
			return null;
		}
	}
}
