namespace FoxTrotHelper;

/// <summary>
/// Queues finds read from the game screen and sends them in batches, backing off after a failure,
/// and keeps the day's and the total count.</summary>
internal sealed class LiveSender
{
    readonly State _state;
    readonly object _gate = new();
    readonly List<LiveFind> _queue = new();
    readonly SemaphoreSlim _one = new(1, 1);
    DateTime _retryAt = DateTime.MinValue;
    int _fails;

    public LiveSender(State state)
    {
        _state = state;
    }

    /// <summary>When a batch last went through; null before one has.</summary>
    public DateTime? LastSent { get; private set; }
    public string? LastProblem { get; private set; }

    /// <summary>Queues a strip's finds, keeping at most the newest 5000, and counts them.</summary>
    public void Add(IReadOnlyList<LiveFind> finds)
    {
        lock (_gate)
        {
            _queue.AddRange(finds);
            // When over 5000, the oldest finds are dropped first.
            if (_queue.Count > 5000)
                _queue.RemoveRange(0, _queue.Count - 5000);
        }
        // The day is the local date. Counts include finds later dropped from the queue or not yet
        // sent.
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        if (_state.LiveDay != day)
        {
            _state.LiveDay = day;
            _state.LiveToday = 0;
        }
        _state.LiveToday += finds.Count;
        _state.LiveTotal += finds.Count;
    }

    public int Waiting
    {
        get
        {
            lock (_gate)
                return _queue.Count;
        }
    }

    /// <summary>Finds counted today.</summary>
    public int Today => _state.LiveDay == DateTime.Now.ToString("yyyy-MM-dd") ? _state.LiveToday : 0;

    public async Task<int> Flush(bool paused, CancellationToken stop)
    {
        if (paused || DateTime.UtcNow < _retryAt)
            return 0;
        // A zero timeout means a second caller returns 0 at once instead of waiting for the
        // running flush.
        if (!await _one.WaitAsync(0, stop).ConfigureAwait(false))
            return 0;
        try
        {
            List<LiveFind> batch;
            lock (_gate)
            {
                if (_queue.Count == 0)
                    return 0;
                // The batch stays queued until the send succeeds, so a failure loses nothing.
                // Finds added meanwhile go behind it.
                batch = _queue.Take(400).ToList();
            }
            try
            {
                await Web.SendLive(batch, stop).ConfigureAwait(false);
                // Only the batch's own finds go: Add may have dropped some of them from the front.
                lock (_gate)
                    _queue.RemoveAll(f => batch.Exists(b => ReferenceEquals(b, f)));
                LastSent = DateTime.Now;
                LastProblem = null;
                _fails = 0;
                _state.Save();
                return batch.Count;
            }
            catch (WebFailure e)
            {
                _fails++;
                LastProblem = e.Message;
                // The delay is 5 × 2^fails seconds: 10, 20, 40, 80, 160, then 300 from the sixth
                // failure on.
                _retryAt = DateTime.UtcNow.AddSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(6, _fails))));
                Log.Write($"live: {batch.Count} find(s) not sent yet: {e.Message}");
                return 0;
            }
        }
        catch (OperationCanceledException)
        {
            return 0;   // shutting down
        }
        finally
        {
            _one.Release();
        }
    }
}
