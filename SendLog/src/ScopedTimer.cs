using System;
using System.Diagnostics;

namespace SendLog
{
    /// <summary>
    /// 利用 using 區塊自動量測程式段落耗時的工具。
    /// 範例：
    /// <code>
    /// using (var timer = new ScopedTimer("LoadLogFile")) { ... }
    /// </code>
    /// 也可以透過 Action 委派接收量測結果，方便寫入 Log。
    /// </summary>
    public sealed class ScopedTimer : IDisposable
    {
        private readonly Stopwatch _stopwatch;
        private readonly string _taskName;
        private readonly Action<string, TimeSpan> _onCompleted;

        /// <summary>
        /// 建立量測器。
        /// </summary>
        /// <param name="taskName">需要量測的工作名稱，會附加於輸出訊息。</param>
        /// <param name="onCompleted">量測結束時回呼的處理委派，用於寫入 log 或顯示 UI。</param>
        public ScopedTimer(string taskName, Action<string, TimeSpan> onCompleted = null)
        {
            _taskName = taskName;
            // A null callback is replaced by the console handler, so _onCompleted is never null.
            _onCompleted = onCompleted ?? DefaultHandler;
            _stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// 離開 using 區塊時呼叫，停止計時並輸出/回呼結果。
        /// </summary>
        public void Dispose()
        {
            // Stopping first keeps the callback's own run time out of Elapsed; a second Dispose
            // reports the same time again.
            _stopwatch.Stop();
            _onCompleted?.Invoke(_taskName, _stopwatch.Elapsed);
        }

        private static void DefaultHandler(string taskName, TimeSpan elapsed)
        {
            // F2 gives two decimals: 12.3456 ms prints 12.35.
            Console.WriteLine($"{taskName} 耗時 {elapsed.TotalMilliseconds:F2} ms");
        }
    }
}
