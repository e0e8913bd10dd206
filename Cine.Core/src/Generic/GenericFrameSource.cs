/*
 * Chooses the frame reader for an input: "image" reads the ordered files, or the primary file
 * alone when that list is empty; an .avi file uses the AVI MJPEG reader when TryOpen returns one;
 * everything else goes to the media file reader.
 */
using Cine.Core.Diagnostics;
using Cine.Core.Dicom;
using Cine.Core.Imaging;
using Cine.Core.Video;

namespace Cine.Core.Generic;

public static class GenericFrameSources
{
    public static IGenericFrameSource Open(string inputKind, string primaryFile, IReadOnlyList<string> orderedFiles) =>
        inputKind == "image"
            ? new ImageFileFrameSource(orderedFiles.Count > 0 ? orderedFiles : [primaryFile])
            : Path.GetExtension(primaryFile).Equals(".avi", StringComparison.OrdinalIgnoreCase)
                && AviMjpegFrameSource.TryOpen(primaryFile) is { } avi ? avi
            : MediaFileFrameSource.Open(primaryFile);
}
