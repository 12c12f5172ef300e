/*
 * Keeps a locked list of toasts, each with an optional expiry. Publish calls insert or replace by
 * id, and one timer, armed for the earliest expiry, removes expired messages. Hover or focus
 * pauses the whole list; when both clear, every expiry moves forward by the paused span. Each
 * change raises Changed outside the lock, and Items returns a snapshot with each message's
 * remaining time.
 */
using Microsoft.AspNetCore.Components;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// The toasts of one host: messages, which expire after <see cref="MessageLifetime"/> (errors stay
/// until dismissed; the countdown pauses while pointer or focus rests on the region), and operation
/// cards, which stay until their component removes them.
/// </summary>
public sealed class ToastState(TimeProvider? clock) : IDisposable
{
    public static readonly TimeSpan MessageLifetime = TimeSpan.FromSeconds(8);

    public sealed record Item(Guid Id, string Kind, string? Title, string Text, bool IsOperation = false,
        long BytesTransferred = 0, long? TotalBytes = null, EventCallback Cancel = default, bool Cancelling = false)
    {
        /// <summary>The time left before a message expires; null for what does not expire.</summary>
        public TimeSpan? RemainingTime { get; init; }
    }

    /// <summary>
    /// A supplied TimeProvider drives both the clock and the timer; null falls back to the system
    /// clock.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    /// <summary>
    /// A null expiry marks an entry that never expires (errors and operation cards).
    /// </summary>
    private readonly List<(Item Item, DateTimeOffset? Expires)> items = [];
    private ITimer? timer;
    private bool hover, focus;
    private DateTimeOffset? pausedAt;

    public event Action? Changed;

    public IReadOnlyList<Item> Items
    {
        get
        {
            lock (items)
            {
                // While paused, time is measured from the pause moment, so remaining times stay
                // frozen: a message due at t+8 s, paused at t+3 s, shows 5 s for the whole pause.
                var now = pausedAt ?? time.GetUtcNow();
                return [.. items.Select(entry => entry.Expires is { } expires ? entry.Item with { RemainingTime = expires - now } : entry.Item)];
            }
        }
    }

    public static string NormalizeKind(string? kind) =>
        kind is "success" or "error" or "warning" or "progress" ? kind : "info";

    public void PublishMessage(Guid id, string text, string kind, string? title) =>
        Put(new Item(id, NormalizeKind(kind), title, text), kind == "error" ? null : (pausedAt ?? time.GetUtcNow()) + MessageLifetime);

    public void PublishOperation(Guid id, string label, string? detail, long bytesTransferred, long? totalBytes, EventCallback cancel, bool cancelling) =>
        Put(new Item(id, "progress", label, detail ?? "", true, bytesTransferred, totalBytes, cancel, cancelling), null);

    public void Remove(Guid id)
    {
        // Nothing removed means nothing changed, so Changed is not raised.
        lock (items) if (items.RemoveAll(entry => entry.Item.Id == id) == 0) return;
        Changed?.Invoke();
    }

    public void Dismiss(Guid id) => Remove(id);

    public Task CancelAsync(Guid id)
    {
        // An unknown id yields a default tuple with a null Item, giving a completed task.
        lock (items) return items.FirstOrDefault(entry => entry.Item.Id == id).Item?.Cancel.InvokeAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Hover and focus are tracked separately; the pause lasts while either one is set.
    /// </summary>
    public void SetHover(bool value) { hover = value; Pause(); }

    public void SetFocus(bool value, Guid id) { focus = value; Pause(); }

    private void Put(Item item, DateTimeOffset? expires)
    {
        lock (items)
        {
            // A repeated id replaces the entry in place, keeping its position and resetting its
            // expiry.
            int index = items.FindIndex(entry => entry.Item.Id == item.Id);
            if (index < 0) items.Add((item, expires));
            else items[index] = (item, expires);
            // Called inside the lock because Schedule reads items and pausedAt without locking.
            Schedule();
        }
        Changed?.Invoke();
    }

    /// <summary>While paused the expiry times move on with the clock, so no message runs out.</summary>
    private void Pause()
    {
        lock (items)
        {
            var now = time.GetUtcNow();
            // ??= keeps the first pause moment while hover and focus overlap.
            if (hover || focus) pausedAt ??= now;
            else if (pausedAt is { } since)
            {
                pausedAt = null;
                for (int i = 0; i < items.Count; i++)
                    if (items[i].Expires is { } expires) items[i] = (items[i].Item, expires + (now - since));
            }
            Schedule();
        }
        Changed?.Invoke();
    }

    private void Schedule()
    {
        // Min skips null expiries and returns null when none remain, so a pause, an empty list or
        // only lasting entries all disarm the timer.
        var next = pausedAt is null ? items.Min(entry => entry.Expires) : null;
        if (next is null) { timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); return; }
        var due = next.Value - time.GetUtcNow();
        // Created disarmed once and reused for every later schedule.
        timer ??= time.CreateTimer(_ => Expire(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // An expiry already passed is clamped to zero, so the timer fires at once.
        timer.Change(due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
    }

    private void Expire()
    {
        lock (items)
        {
            // A tick that lands during a pause does nothing; resuming reschedules.
            if (pausedAt is not null) return;
            var now = time.GetUtcNow();
            // Lasting entries have null expiries, which never compare as due, so they stay.
            items.RemoveAll(entry => entry.Expires <= now);
            Schedule();
        }
        Changed?.Invoke();
    }

    public void Dispose() => timer?.Dispose();
}
