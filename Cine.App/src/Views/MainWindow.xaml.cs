/*
 * Holds the state the partial MainWindow shares: the setting key and layout constants, services,
 * per-series review results, timers, the single preview player, and flags that steer redraws and
 * the context menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cine.App.Import;
using Cine.App.Localization;
using Cine.App.Playback;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Dicom;
using Cine.Core.Diagnostics;
using Cine.Core.Imaging;
using Microsoft.Win32;

namespace Cine.App.Views;

public partial class MainWindow : Window
{
    // 作業場所に残した記憶のキー（Database.GetSetting / SetSetting）。
    private const string OutputFolderKey = "output_folder";
    // スライダーに残る幅がこれより狭いとき、コマ数の表示を詰める。
    public const double MinSliderWidth = 120;
    // つまみを速く動かしている間の、表示を待つ時間。
    public static readonly TimeSpan ScrubSettle = TimeSpan.FromMilliseconds(150);

    private readonly AppServices? _services;
    /// <summary>
    /// Keyed by series UID with ordinal comparison. It is cleared when the library is cleared and
    /// trimmed on delete.
    /// </summary>
    private readonly Dictionary<string, ReviewResult> _reviewed = new(StringComparer.Ordinal);
    private readonly DispatcherTimer _playTimer;
    private SeriesPlayer? _player;
    private bool _suspendFrameUpdates;
    private bool _scrubbing;
    /// <summary>
    /// Assigned in the constructor.
    /// </summary>
    private DispatcherTimer _scrubSettleTimer = null!;

    private object? _rightClickTarget;
    private bool _rightClicked;
    private object? _menuTarget;

    /// <summary>
    /// Holds one review per series. Masks and Grayscale feed the convert job, while Range and
    /// FrameCount decide whether a later wanted range is covered.
    /// </summary>
    private sealed record ReviewResult(
        MaskSet Masks,
        GrayscaleWindow? Grayscale,
        double SourceFps,                 // 元の動画の速さ。判らなければ 0
        FrameRange? Range = null,         // 目視したコマの範囲（全部なら null）
        int FrameCount = 0,               // そのとき調べたコマ数（0 は不明）
        ElapsedTimeline? Timeline = null); // 時刻（解るとき）
}
