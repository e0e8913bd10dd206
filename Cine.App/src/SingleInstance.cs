using System.Runtime.InteropServices;

namespace Cine.App;

/// <summary>
/// 同じ利用者の中で cine を 1 つだけ動かすための印（名前付きミューテックス）。
/// 持っている間は、後から起動したものは取れない。
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string DefaultName = "QuadaRo.cine.SingleInstance";

    /// <summary>既存の画面を探すときの題名（MainWindow.xaml の Title）。</summary>
    private const string MainWindowTitle = "Cine";

    private const int SwRestore = 9;

    private readonly Mutex _mutex;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>印を取る。ほかの cine が持っていれば null。</summary>
    public static SingleInstance? TryAcquire(string? name)
    {
        // Local\ keeps the lock per logon session, so another user on the same PC can run a copy.
        var mutex = new Mutex(false, @"Local\" + (name ?? DefaultName));
        bool owned;
        try
        {
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous copy ended without releasing; the lock now belongs to this one.
            owned = true;
        }
        if (owned) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>動いている cine の画面を前面に出す。見つからなければ false。</summary>
    public static bool BringExistingToFront()
    {
        IntPtr window = FindWindow(null, MainWindowTitle);
        if (window == IntPtr.Zero) return false;
        // A minimized window is restored; a maximized one is left maximized.
        if (IsIconic(window)) ShowWindow(window, SwRestore);
        return SetForegroundWindow(window);
    }

    /// <summary>印を返す。取ったのと同じスレッド（画面のスレッド）で呼ぶ。</summary>
    public void Dispose()
    {
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string windowName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr window);
}
