namespace Cine.Core.Dicom;

/// <summary>フォルダ走査の途中経過。</summary>
public sealed record ScanProgress(int FilesSeen, int DicomFound, int Skipped, string? CurrentFolder);
