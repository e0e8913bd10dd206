/*
 * Keeps a bounded, lock-protected queue of recent operation messages and can forward each message
 * to outside sinks. Add and Warn both go through Append and differ only in which sink receives the
 * message. Snapshot copies the queue oldest-first for the operations section of ErrorReport.Build.
 */
namespace Cine.Core.Diagnostics;

/// <summary>
/// 直前の操作を数件だけ持つ記録。
///
/// 入力・出力のファイル名をそのまま入れないのが約束。
/// ファイル名に患者名や検査名が入っている施設は少なくなく、それを記録すると
/// 「患者情報を含めない」という最上位の約束が崩れるため、呼ぶ側で
/// 「2つ目のファイルを変換中」のような記述に置き換える責務を持たせる。
/// </summary>
public sealed class OperationLog
{
    private readonly int _capacity;
    private readonly Action<string>? _sink;
    private readonly Action<string>? _warnSink;
    private readonly Queue<string> _lines = new();
    private readonly object _gate = new();

    /// <param name="capacity">残す件数。</param>
    /// <param name="sink">
    /// 追記したときに呼び出す。診断記録（日付ごとのファイル）への転送口。
    /// </param>
    /// <param name="warnSink">
    /// Warn で追記したときに呼び出す転送口。指定しない場合は通常の転送口へ渡す。
    /// </param>
    public OperationLog(int capacity = 20, Action<string>? sink = null, Action<string>? warnSink = null)
    {
        // A capacity below 1, including 0 or a negative value, is raised to 1, so the latest
        // message is always kept.
        _capacity = capacity < 1 ? 1 : capacity;
        _sink = sink;
        _warnSink = warnSink;
    }

    public void Add(string message) => Append(message, _sink);

    /// <summary>注意扱いの記録。warnSink があればそちらへ送る。</summary>
    public void Warn(string message) => Append(message, _warnSink ?? _sink);

    private void Append(string message, Action<string>? sink)
    {
        lock (_gate)
        {
            // Each stored line gets a local HH:mm:ss prefix. Lines beyond capacity are dropped
            // oldest first, so with capacity 20 the 21st entry evicts the first.
            _lines.Enqueue($"{DateTime.Now:HH:mm:ss} {message}");
            while (_lines.Count > _capacity)
                _lines.Dequeue();
        }
        // The sink runs outside the lock and receives the message without the timestamp, so sinks
        // can be called concurrently from several threads.
        if (sink is not null)
        {
            // 診断経路の失敗が変換・書き出しの戻り値を変えてはならない。
            try { sink(message); } catch { }
        }
    }

    public IReadOnlyList<string> Snapshot()
    {
        lock (_gate)
            return _lines.ToArray();
    }

    public void Clear()
    {
        lock (_gate)
            _lines.Clear();
    }
}
