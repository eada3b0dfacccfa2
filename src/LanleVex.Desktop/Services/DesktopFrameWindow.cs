/*
 * Flow control for one frame stream. Sent records each outgoing sequence with its send time and
 * size. Acknowledge, fed by the viewer's replies, measures the delivery time, adjusts the byte
 * budget, drops that sequence and all earlier ones, and wakes any waiter. WaitForCapacityAsync
 * lets the sender continue only while fewer than two frames are unacknowledged. All state is read
 * and changed under _gate.
 */
using System.Diagnostics;

namespace LanleVex.Desktop.Services;

public sealed class DesktopFrameWindow(string streamId)
{
    private readonly object _gate = new();
    private readonly SortedDictionary<long, (long SentAt, int Bytes)> _pending = [];
    /// <summary>
    /// This is replaced after each completion, so each waiter's task signals exactly one
    /// acknowledgement and then the loop re-checks the state.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private double _deliveryMs;
    private int _byteBudget = 600_000;
    public string StreamId { get; } = streamId;
    public double DeliveryMs { get { lock (_gate) return _deliveryMs; } }
    public int ByteBudget { get { lock (_gate) return _byteBudget; } }
    public void Sent(long sequence, int bytes = 600_000)
    {
        // SortedDictionary.Add throws if the same sequence is recorded twice before it is
        // acknowledged.
        lock (_gate) _pending.Add(sequence, (Stopwatch.GetTimestamp(), bytes));
    }

    public void Acknowledge(string streamId, long sequence)
    {
        lock (_gate)
        {
            if (streamId != StreamId || !_pending.TryGetValue(sequence, out var sent)) return;
            _deliveryMs = Stopwatch.GetElapsedTime(sent.SentAt).TotalMilliseconds;
            // For example, 300,000 bytes acknowledged after 100 ms gives 300,000*150/100 =
            // 450,000. After 50 ms the result would be 900,000, clamped to 600,000. Frames under
            // 40,000 bytes leave the budget unchanged.
            if (sent.Bytes >= 40_000) _byteBudget = (int)Math.Clamp(sent.Bytes * 150.0 / Math.Max(1, _deliveryMs), 210_000, 600_000);
            // Acknowledgements are cumulative: confirming sequence 7 also clears 5 and 6.
            foreach (var key in _pending.Keys.Where(key => key <= sequence).ToArray()) _pending.Remove(key);
            _changed.TrySetResult();
            _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public async Task WaitForCapacityAsync(CancellationToken token)
    {
        while (true)
        {
            Task wait;
            TimeSpan remaining;
            lock (_gate)
            {
                if (_pending.Count < 2) return;
                // The eight-second deadline is measured from the lowest pending sequence, the
                // oldest frame still unconfirmed.
                remaining = TimeSpan.FromSeconds(8) - Stopwatch.GetElapsedTime(_pending.First().Value.SentAt);
                wait = _changed.Task;
            }
            if (remaining <= TimeSpan.Zero) throw new TimeoutException("O visualizador não confirmou a imagem.");
            await wait.WaitAsync(remaining, token);
        }
    }
}
