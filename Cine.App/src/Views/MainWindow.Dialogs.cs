/*
 * Opens the settings, license and manual dialogs and keeps the preview in step with the view
 * model. Each opener stops playback first, so the frame timer does not run behind a modal window.
 * When the dialog closes, the opener re-reads what it may have changed: settings can clear the
 * library, and both settings and license can change the license state shown on the chip.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Cine.App.Localization;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Dicom;
using Cine.Core.Diagnostics;

namespace Cine.App.Views;

public partial class MainWindow
{
    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // OpenSeries and CloseSeries raise this flag while they set FrameCount and FrameIndex
        // together. OpenSeries then draws the first frame itself once the player is ready.
        if (e.PropertyName == nameof(MainViewModel.FrameIndex) && !_suspendFrameUpdates)
            ShowFrame(Model.FrameIndex);
    }

    /// <param name="previewAuto">プレビューが元から自動の階調だったか。</param>
    private void RestorePreviewAfterReview(bool previewAuto)
    {
        // Runs in the finally block of ReviewSeries, after the mask window borrowed the preview's
        // player and may have changed its grayscale mode. Failures are recorded, not thrown, so
        // nothing escapes that finally block.
        if (_player is null) return;
        try
        {
            _player.UseAutoGrayscale = previewAuto;
            ShowGrayscaleNotice(_player);
            ShowFrame(Model.FrameIndex);
        }
        catch (Exception ex) { _services?.RecordProblem("プレビュー", ex, _player?.Snapshot); }
    }

    private void OpenSettings()
    {
        if (_services is null) return;
        StopPlayback();
        Log("設定画面を開いた");
        var dialog = new SettingsWindow(_services) { Owner = this };
        dialog.ShowDialog();

        if (dialog.LibraryCleared)
        {
            _reviewed.Clear();                    // 内部IDが振り直されたので、以前の目視確認は引き継げない
            // CloseSeries clears SelectedSeries before the reload, so ReloadLibrary has no old
            // selection to restore.
            Model.ForgetAllRanges();
            CloseSeries();
            ReloadLibrary();
        }

        // 設定を開いている間に、ライセンスを更新して戻ってくることがある。
        RefreshLicense();
        UpdateStorageText();
    }

    private void OpenLicense()
    {
        if (_services is null) return;
        StopPlayback();
        Log("ライセンス画面を開いた");
        new LicenseWindow(_services.License) { Owner = this, Operations = _services.Operations }.ShowDialog();
        RefreshLicense();
    }

    /// <summary>取扱説明書（PDF）を開く。開けなければ Web のページを案内する。</summary>

    private void OpenManual()
    {
        StopPlayback();
        var path = Cine.App.Help.HelpLinks.ManualPath;
        // Opened means the file opened. NotFound and every other outcome offer the web page instead.
        var outcome = Cine.App.Help.HelpLinks.OpenManual(path, out var reason);
        // Only Opened ends here. Every other outcome leads to the offer of the web page.
        if (outcome == Cine.App.Help.HelpLinks.OpenOutcome.Opened)
        {
            Log("取扱説明書を開いた");
            return;
        }

        string text;
        if (outcome == Cine.App.Help.HelpLinks.OpenOutcome.NotFound)
        {
            _services?.Operations.Warn("取扱説明書（PDF）が見つからない");
            text = Cine.App.Help.HelpLinks.ManualNotFoundText();
        }
        else
        {
            Log($"取扱説明書（PDF）を開けなかった（{reason ?? "不明"}）");
            text = Cine.App.Help.HelpLinks.ManualOpenFailedText(path);
        }
        // Yes is the default button, and any other answer ends without opening the browser.
        if (System.Windows.MessageBox.Show(this, text, Loc.S("Main_Manual"),
                MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            return;

        var url = Cine.App.Help.HelpLinks.ManualPage;
        var opened = Cine.App.Help.HelpLinks.OpenUrl(url, out var urlReason);
        if (opened) Log("取扱説明書の Web のページを開いた（ブラウザ）");
        else Log($"ブラウザを開けなかった（取扱説明書の Web・{urlReason ?? "不明"}）");
        if (!opened)
            System.Windows.MessageBox.Show(this, Cine.App.Help.HelpLinks.BrowserFailedText(url),
                Loc.S("Main_Manual"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Reads Model.LicenseWarn, so the status must be applied first, as RefreshLicense does.
    /// FindResource throws if a brush key is missing.
    /// </summary>
    public void ApplyLicenseChipColor()
    {
        if (Model.LicenseWarn)
        {
            LicenseChip.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(74, 51, 30));   // 警告色に近い背景
            LicenseChip.BorderBrush = (System.Windows.Media.Brush)FindResource("WarnBrush");
            LicenseChipText.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
            LicenseChipAction.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
        }
        else
        {
            LicenseChip.Background = (System.Windows.Media.Brush)FindResource("PanelAltBrush");
            LicenseChip.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
            LicenseChipText.Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
            LicenseChipAction.Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
        }
    }
}
