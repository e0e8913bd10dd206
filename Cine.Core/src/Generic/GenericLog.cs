/*
 * Sends progress messages to an optional Sink; nothing is sent when no sink is set, and exceptions
 * thrown by the sink are swallowed.
 */
namespace Cine.Core.Generic;

/// <summary>汎用入力の処理経過を受け手へ渡す。</summary>
public static class GenericLog
{
    public static Action<string>? Sink { get; set; }

    public static void Write(string message)
    {
        try
        {
            Sink?.Invoke(message);
        }
        catch
        {
            // 受け手の失敗で処理を止めない
        }
    }
}
