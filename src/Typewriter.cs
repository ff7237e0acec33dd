using System.Windows.Threading;

namespace TelveDor;

/// <summary>
/// Turns the large chunks a network stream sends into small steady steps.
///
/// Streaming tokens arrive when they arrive: bursts, then silence while the
/// model thinks. Writing each chunk as it lands looks ragged and, in the app,
/// drags the window open and closed in jerks. This holds pending text and
/// releases it a character at a time at a calm pace.
///
/// The pace tracks the backlog. A steady stream drains at the same rate it
/// arrives; a burst drains faster than it arrived, never in a blink. When the
/// stream ends, <see cref="Flush"/> writes whatever is left at once, and
/// <see cref="FinishAsync"/> waits until the queue has drained.
/// </summary>
internal sealed class Typewriter
{
    // Characters per second when the backlog is small.
    const double MinPerSecond = 28;
    /// <summary>
    /// The rate is backlog / 0.35 s, with a floor of 28/s. The floor wins below 9.8 characters
    /// waiting, and 700 waiting drain at 2000/s.
    /// </summary>
    const double CatchUp = 0.35; // seconds of backlog to clear

    readonly Action<string> onText;
    readonly System.Text.StringBuilder pending = new();
    readonly DispatcherTimer timer;
    readonly System.Diagnostics.Stopwatch clock = new();

    double budget;          // characters allowed but not yet written
    TimeSpan last;

    public Typewriter(Action<string> onText)
    {
        this.onText = onText;
        timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) => Tick();
    }

    /// <summary>Queue text. It is shown at a steady pace from now on.</summary>
    public void Add(string text)
    {
        pending.Append(text);
        if (!timer.IsEnabled)
        {
            // The clock restarts so idle time before this text does not count toward the budget.
            clock.Restart();
            last = TimeSpan.Zero;
            budget = 1; // show the first character right away
            timer.Start();
            Tick();
        }
    }

    /// <summary>Write everything that is waiting, now. For when the stream ends early.</summary>
    public void Flush()
    {
        if (pending.Length > 0) onText(pending.ToString());
        Reset();
    }

    /// <summary>Stop without writing what is pending (cancelled by the user).</summary>
    public void Reset()
    {
        pending.Clear();
        timer.Stop();
        budget = 0;
    }

    /// <summary>Completes once everything queued has been written.</summary>
    public async Task FinishAsync(CancellationToken ct)
    {
        // This polls every 16 ms. Cancellation returns without throwing and without writing what
        // is left.
        while (pending.Length > 0 && !ct.IsCancellationRequested)
            await Task.Delay(16);
    }

    void Tick()
    {
        var now = clock.Elapsed;
        // Elapsed time is capped at 0.1 s, so a late tick after a stall releases at most 0.1 s
        // worth of characters.
        double seconds = Math.Min((now - last).TotalSeconds, 0.1);
        last = now;

        // Faster when there is a lot waiting, so a burst drains in about a third of a second.
        budget += Math.Max(MinPerSecond, pending.Length / CatchUp) * seconds;

        // The fractional budget carries over between ticks. At 28/s each 16 ms tick adds 0.448, so
        // a character goes out about every third tick.
        int take = Math.Min((int)budget, pending.Length);
        // Never split a surrogate pair: one half of an emoji puts nonsense in the text.
        if (take > 0 && take < pending.Length && char.IsHighSurrogate(pending[take - 1])) take++;

        if (take > 0)
        {
            // Completing a pair past the budget leaves it slightly negative, and later ticks pay
            // it back.
            budget -= take;
            onText(pending.ToString(0, take));
            pending.Remove(0, take);
        }

        if (pending.Length == 0)
        {
            timer.Stop();
            budget = 0;
        }
    }
}
