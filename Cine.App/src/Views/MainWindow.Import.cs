/*
 * Starts imports from the folder button, the media button and drag-and-drop. Each source becomes a
 * scan delegate passed to RunImportAsync. RunImportAsync runs the DICOM pass and then forwards any
 * plain videos or images it found to HandleGenericAsync. Optical drives go through
 * ImportMediaRootAsync, which copies into the work directory. The drive and label helpers turn any
 * exception into an empty list or null.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Cine.App.Import;
using Cine.App.Localization;
using Cine.App.ViewModels;
using Cine.Core.Dicom;
using Cine.Core.Diagnostics;
using Cine.Core.Generic;
using Cine.Core.Imaging;
using Cine.Core.Licensing;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;

namespace Cine.App.Views;

public partial class MainWindow
{
    // ========= 取り込み =========

    private async Task ImportFolderAsync()
    {
        if (_services is null) return;
        var dialog = new OpenFolderDialog { Multiselect = false, Title = Loc.S("Import_SelectFolder") };
        if (dialog.ShowDialog(this) != true) return;
        Log("フォルダから取り込み");
        // The delegate runs later on a worker thread and captures the chosen folder name.
        await RunImportAsync((progress, ct) =>
            ImportRunner.ScanFolder(dialog.FolderName, progress, ct));
    }

    /// <summary>「メディアから取り込み」。光学ドライブを探し、ドライブが何台もあるときは
    /// 選んでもらう。</summary>

    private async Task ImportMediaAsync()
    {
        if (_services is null) return;
        var drives = ReadyMediaDrives();
        if (drives.Count == 0)
        {
            System.Windows.MessageBox.Show(this, Loc.S("Import_MediaNotFound"), Loc.S("Main_ImportMedia"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string root;
        string? label;
        // With one ready drive, that drive is used directly. With several, a folder picker opens
        // at the first drive. The label then comes from the drive whose root starts the chosen
        // path, compared case-insensitively, so E:\DICOM matches E:\. A folder on no optical drive
        // gets a null label.
        if (drives.Count == 1)
        {
            root = drives[0].RootDirectory.FullName;
            label = SafeVolumeLabel(drives[0]);
        }
        else
        {
            var dialog = new OpenFolderDialog { Multiselect = false, Title = Loc.S("Import_SelectMedia"), InitialDirectory = drives[0].RootDirectory.FullName };
            if (dialog.ShowDialog(this) != true) return;
            root = dialog.FolderName;
            var matched = drives.FirstOrDefault(d => root.StartsWith(d.RootDirectory.FullName,
                StringComparison.OrdinalIgnoreCase));
            label = matched is not null ? SafeVolumeLabel(matched) : null;
        }
        Log($"メディアから取り込み（見つかったドライブ {drives.Count} 台）");
        await ImportMediaRootAsync(root, label);
    }

    /// <summary>選んだ（またはドロップした）フォルダを、作業場所へ写して DICOM を取り込む。</summary>

    private async Task ImportMediaRootAsync(string root, string? label)
    {
        if (_services is null) return;
        // Paths already registered let the scan skip copying files that are already in the
        // library.
        var registered = _services.Library.GetInstancePaths();
        await RunImportAsync((progress, ct) => ImportRunner.ScanMedia(
            root, AppServices.WorkDirectory, label, registered, progress, ct));
    }

    /// <summary>準備のできた光学ドライブ。調べられなければ空。</summary>
    private static List<DriveInfo> ReadyMediaDrives()
    {
        try
        {
            // Only CD-ROM type drives that report ready are listed. An exception during
            // enumeration gives an empty list, which the caller shows as no media found.
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.CDRom && d.IsReady)
                .ToList();
        }
        catch
        {
            return new List<DriveInfo>();
        }
    }

    private static string? SafeVolumeLabel(DriveInfo drive)
    {
        try
        {
            // A blank label becomes null, and so does any exception while reading it.
            return string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel;
        }
        catch
        {
            return null;
        }
    }

    private static string? SafeVolumeLabelOf(string path)
    {
        try
        {
            // GetFullPath resolves relative paths before the drive root is taken. A path with no
            // root gives null.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : SafeVolumeLabel(new DriveInfo(root));
        }
        catch
        {
            return null;
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when services exist and the data holds dropped files.
        e.Effects = _services is not null && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>ドロップされたもの。動画・画像のファイルは汎用の取り込みへ、
    /// ほかはフォルダとして DICOM を探す（CD/DVD なら作業場所へ写してから）。</summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (_services is null) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped || dropped.Length == 0) return;
        Log($"ドラッグ＆ドロップで取り込み（{dropped.Length} 件）");
        // Existing media-like files are set aside for one generic import at the end. Every other
        // target is handled one at a time, in drop order, with each import awaited before the
        // next.
        var genericFiles = dropped.Where(p => File.Exists(p) && GenericFileTypes.IsMediaLike(p)).ToList();
        foreach (var target in dropped.Except(genericFiles))
        {
            if (ImportRunner.IsOpticalPath(target))
            {
                // An optical path that exists neither as a folder nor as a file means the disc is
                // not ready.
                if (!Directory.Exists(target) && !File.Exists(target))
                {
                    Log("ドラッグ: CD/DVD の準備ができていない");
                    System.Windows.MessageBox.Show(this, Loc.S("Import_MediaNotFound"), Loc.S("Main_ImportMedia"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    Log("ドラッグ: CD/DVD なので作業領域へ写して取り込む");
                    await ImportMediaRootAsync(target, SafeVolumeLabelOf(target));
                }
            }
            else
            {
                await RunImportAsync((progress, ct) => ImportRunner.ScanFolder(target, progress, ct));
            }
        }
        if (genericFiles.Count > 0)
        {
            Log($"ドラッグ: 動画・画像のファイル {genericFiles.Count} 件");
            await ImportGenericFilesAsync(genericFiles);
        }
    }

    /// <summary>
    /// The source root prefers ScanRoot. The removable flag is set only for non-optical sources
    /// with a known ScanRoot.
    /// </summary>
    private async Task RunImportAsync(Func<IProgress<ImportProgress>, CancellationToken, ImportBatch> work)
    {
        var batch = await RunDicomImportAsync(work);
        if (batch?.Generic is { } generic)
            await HandleGenericAsync(generic, batch.FromMedia, batch.ScanRoot ?? batch.SourcePath,
                !batch.FromMedia && batch.ScanRoot is { } r && ImportRunner.IsRemovablePath(r));   // DICOM と一緒の動画・画像も、同じ見せ方で
    }
}
