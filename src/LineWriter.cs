using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace StraftatTelemetry
{
    /// <summary>
    /// A dedicated thread that drains a queue of pre-formatted lines into a StreamWriter. WriteLine() on
    /// the game thread just enqueues a line, so no telemetry I/O ever runs on the main thread.
    /// Dispose() stops the thread and flushes whatever is left.
    /// </summary>
    internal sealed class LineWriter : IDisposable
    {
        private readonly StreamWriter _out;
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private readonly Thread _thread;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private volatile bool _stop;

        public LineWriter(string path)
        {
            // Overwrites any existing file and writes UTF-8 without a BOM.
            _out = new StreamWriter(path, false, new UTF8Encoding(false), 64 * 1024);
            _thread = new Thread(Run) { IsBackground = true, Name = "StraftatTelemetry writer", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        public void WriteLine(string line) => _queue.Enqueue(line ?? "");
        public void WriteLine() => _queue.Enqueue("");

        private void Run()
        {
            while (!_stop)
            {
                // WriteLine never signals _wake; only Dispose does. This 250 ms timeout is what
                // drives batching, so lines reach disk up to about 250 ms late.
                _wake.WaitOne(250);
                Drain();
            }
            // Picks up lines queued after the last loop pass, before _stop was seen.
            Drain();
        }

        private void Drain()
        {
            // One drain at a time: Dispose's drain waits for a batch the thread is still writing.
            lock (_out)
            try
            {
                bool any = false;
                while (_queue.TryDequeue(out string l)) { _out.WriteLine(l); any = true; }
                // Idle wakeups don't touch the disk.
                if (any) _out.Flush();
            }
            catch (Exception e) { TelemetryPlugin.Log?.LogWarning("Telemetry writer: " + e.Message); }
        }

        public void Dispose()
        {
            _stop = true;
            _wake.Set();
            // If the thread hasn't finished within 3 s, leftover lines are drained on the calling
            // thread once its current batch is written.
            if (!_thread.Join(3000)) Drain();
            try { lock (_out) { _out.Flush(); _out.Dispose(); } } catch { }
            _wake.Close();
        }
    }
}
