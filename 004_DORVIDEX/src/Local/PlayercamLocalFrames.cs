/*
 * Validates camera frames against a fixed 36-byte header and keeps accepted ones per camera in a
 * shared, lock-guarded buffer that replays them after a configurable delay. Push checks a frame
 * with PlayercamFrameWire.TryRead and checks the owner token from BeginSource, then appends a
 * copy. Read moves a consumer's PlayercamPlaybackCursor to the next due frame and returns it as a
 * PlayercamFrameLease. Memory is counted across all cameras and reclaimed by age trimming and
 * oldest-first eviction, and leased frames stay counted until their lease is disposed.
 */
using System.Buffers.Binary;
namespace DORVIDEX.Local;
public readonly record struct PlayercamFrameInfo(
    Guid Epoch,
    uint FrameId,
    uint RtpTimestamp,
    bool KeyFrame,
    int PayloadLength);
public static class PlayercamFrameWire
{
    public const int HeaderLength = 36;
    public const int MaximumPayload = 2_097_152;
    /// <summary>
    /// The header is read as follows: bytes 0–3 are PCF1, byte 4 is the key flag (0 or 1), byte 5
    /// is 1 and bytes 6–7 are zero. Bytes 8–23 hold a nonempty big-endian Guid epoch, followed by
    /// the big-endian frame id, RTP timestamp and payload length.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out PlayercamFrameInfo frame)
    {
        frame = default;
        if (data.Length < HeaderLength || !"PCF1"u8.SequenceEqual(data[..4]) || data[4] > 1
            || data[5] != 1 || data[6] != 0 || data[7] != 0)
        {
            return false;
        }
        var payload = BinaryPrimitives.ReadUInt32BigEndian(data[32..]);
        // The length must equal what follows the header, so a 136-byte span needs 100. Zero and
        // anything over 2 MiB fail.
        if (payload > MaximumPayload || payload == 0 || payload != (ulong)data.Length - HeaderLength)
        {
            return false;
        }
        var epoch = new Guid(data.Slice(8, 16), bigEndian: true);
        if (epoch == Guid.Empty)
        {
            return false;
        }
        frame = new PlayercamFrameInfo(
            epoch,
            BinaryPrimitives.ReadUInt32BigEndian(data[24..]),
            BinaryPrimitives.ReadUInt32BigEndian(data[28..]),
            data[4] == 1,
            (int)payload);
        if (frame.FrameId == 0)
        {
            return false;
        }
        var bitstream = data[HeaderLength..];
        // The payload's first byte must agree with the header: its low bit is clear exactly when
        // byte 4 marks a key frame.
        if (((bitstream[0] & 1) == 0) != frame.KeyFrame)
        {
            return false;
        }
        // Key frames need ten payload bytes so that the fixed bytes at offsets 3–5 and both size
        // fields can be read.
        if (frame.KeyFrame
            && (bitstream.Length < 10 || !bitstream.Slice(3, 3).SequenceEqual(new byte[] { 0x9d, 0x01, 0x2a })))
        {
            return false;
        }
        if (frame.KeyFrame)
        {
            // Only the low 14 bits of each little-endian size count. Each must be nonzero and at
            // most 1920 by 1080.
            var width = BinaryPrimitives.ReadUInt16LittleEndian(bitstream[6..]) & 0x3fff;
            var height = BinaryPrimitives.ReadUInt16LittleEndian(bitstream[8..]) & 0x3fff;
            if (width is 0 or > 1920 || height is 0 or > 1080)
            {
                return false;
            }
        }
        return true;
    }
}
/// <summary>
/// A cursor starts unstarted with revision -1, so the first Read always resets it to a key frame.
/// </summary>
public sealed class PlayercamPlaybackCursor
{
    internal Guid Epoch;
    internal uint Sequence;
    internal bool Started;
    internal long Owner;
    internal long Revision = -1;
}
/// <summary>
/// Invariants under gate: each camera's frames are in arrival order with increasing ids and, after
/// trimming, start with a key frame. bytes sums the wire length of every frame that is not both
/// retired and unleased.
/// </summary>
public sealed class PlayercamEncodedBuffer
{
    private static readonly TimeSpan HudFrameTimeout = TimeSpan.FromSeconds(3);
    private const int GopMarginSeconds = 10;
    private readonly TimeProvider time;
    private readonly object gate = new();
    private readonly Dictionary<Guid, Camera> cameras = [];
    private long memoryLimit;
    private long bytes;
    private long revision;
    private long ownerSequence;
    private int delaySeconds;
    public PlayercamEncodedBuffer(TimeProvider? timeProvider = null, long memoryLimitBytes = 2_147_483_648L)
    {
        time = timeProvider ?? TimeProvider.System;
        memoryLimit = ValidateLimit(memoryLimitBytes);
    }
    public long MemoryBytes
    {
        get
        {
            lock (gate) return bytes;
        }
    }
    public long MemoryLimitBytes
    {
        get
        {
            lock (gate) return memoryLimit;
        }
    }
    public long Revision
    {
        get
        {
            lock (gate) return revision;
        }
    }
    public int DelaySeconds
    {
        get
        {
            lock (gate) return delaySeconds;
        }
    }
    public double BufferedSeconds(Guid camera)
    {
        lock (gate)
        {
            return cameras.TryGetValue(camera, out var value) && value.Frames.First is not null
                && value.Frames.Last is not null
                ? Math.Max(0, time.GetElapsedTime(value.Frames.First.Value.Arrival, value.Frames.Last.Value.Arrival).TotalSeconds)
                : 0;
        }
    }
    /// <summary>
    /// Returns true once the first frame is due and the newest due frame arrived at most delay plus
    /// three seconds ago; at a 5-second delay, 7 seconds passes and 9 fails. LastDue lets each call
    /// resume the walk where the last one stopped.
    /// </summary>
    internal bool HasPlayableHudFrame(Guid id)
    {
        lock (gate)
        {
            if (!cameras.TryGetValue(id, out var camera)) return false;
            var now = time.GetTimestamp();
            TrimAge(camera, now);
            var first = camera.Frames.First;
            if (first is null || !Due(first.Value, now)) return false;
            var due = camera.LastDue ?? first;
            while (due.Next is { } next && Due(next.Value, now)) due = next;
            camera.LastDue = due;
            return time.GetElapsedTime(due.Value.Arrival, now) <= TimeSpan.FromSeconds(delaySeconds) + HudFrameTimeout;
        }
    }
    private static long ValidateLimit(long value) => value is >= 128 and <= 2_147_483_648L ? value : throw new ArgumentOutOfRangeException(nameof(value));
    public void Configure(int delay, long limit)
    {
        if (delay is < 0 or > 600) throw new ArgumentOutOfRangeException(nameof(delay));
        ValidateLimit(limit);
        lock (gate)
        {
            if (delaySeconds == delay && memoryLimit == limit) return;
            // A new delay changes which frames are due, so cached LastDue positions are dropped.
            // The revision bump makes every cursor reset on its next Read.
            if (delaySeconds != delay) foreach (var camera in cameras.Values) camera.LastDue = null;
            delaySeconds = delay;
            memoryLimit = limit;
            revision++;
            TrimAge(time.GetTimestamp());
            while (bytes > memoryLimit && EvictOldest()) { }
        }
    }
    /// <summary>
    /// Replaces any buffer for the camera and returns a new, increasing owner token. Push and
    /// EndSource act only for the current token, so a replaced source can neither feed nor remove
    /// its successor.
    /// </summary>
    public long BeginSource(Guid camera)
    {
        lock (gate)
        {
            Remove(camera);
            var owner = ++ownerSequence;
            cameras[camera] = new Camera(owner);
            return owner;
        }
    }
    public void EndSource(Guid camera, long owner)
    {
        lock (gate)
        {
            if (cameras.TryGetValue(camera, out var value) && value.Owner == owner) Remove(camera);
        }
    }
    public void Purge(Guid camera)
    {
        lock (gate) Remove(camera);
    }
    public void PurgeAll()
    {
        lock (gate) foreach (var camera in cameras.Keys.ToArray()) Remove(camera);
    }
    private void Remove(Guid camera)
    {
        if (!cameras.Remove(camera, out var value)) return;
        foreach (var frame in value.Frames) Retire(frame);
    }
    /// <summary>
    /// A leased frame stays counted in bytes until Release drops its last reader.
    /// </summary>
    private void Retire(Frame frame)
    {
        frame.Retired = true;
        if (frame.Readers == 0) bytes -= frame.Wire.Length;
    }
    private void DropFirst(Camera camera)
    {
        var node = camera.Frames.First; if (node is null) return;
        // LastDue must not point at a removed node.
        if (node == camera.LastDue) camera.LastDue = null;
        camera.Frames.RemoveFirst(); Retire(node.Value);
    }
    private void TrimAge(long now)
    {
        foreach (var camera in cameras.Values) TrimAge(camera, now);
    }
    private void TrimAge(Camera camera, long now)
    {
        // Drops frames older than delay plus ten seconds (15 at a 5-second delay), then drops
        // leading non-key frames, so playback can begin at the head.
        while (camera.Frames.First is not null
            && time.GetElapsedTime(camera.Frames.First.Value.Arrival, now) > TimeSpan.FromSeconds(delaySeconds + GopMarginSeconds))
        {
            DropFirst(camera);
        }
        while (camera.Frames.First?.Value.Info.KeyFrame is false) DropFirst(camera);
    }
    private bool EvictOldest()
    {
        // Takes the camera with the earliest first arrival and drops that frame plus any non-key
        // frames behind it. Returns false once no camera has frames, which ends the callers'
        // loops.
        var camera = cameras.Values.Where(static value => value.Frames.First is not null)
            .OrderBy(static value => value.Frames.First!.Value.Arrival).FirstOrDefault(); if (camera is null) return false;
        DropFirst(camera); while (camera.Frames.First?.Value.Info.KeyFrame is false) DropFirst(camera); return true;
    }
    public PlayercamPushResult Push(Guid cameraId, long owner, ReadOnlySpan<byte> data)
    {
        if (!PlayercamFrameWire.TryRead(data, out var info)) return PlayercamPushResult.Invalid;
        lock (gate)
        {
            if (!cameras.TryGetValue(cameraId, out var camera) || camera.Owner != owner) return PlayercamPushResult.StaleOwner;
            // A new epoch discards the old frames, restarts id ordering and stores nothing until a
            // key frame arrives.
            if (camera.Epoch != info.Epoch)
            {
                foreach (var old in camera.Frames) Retire(old);
                camera.Frames.Clear(); camera.LastDue = null; camera.Epoch = info.Epoch; camera.HasSequence = false; camera.NeedKeyframe = true;
            }
            if (camera.HasSequence && info.FrameId <= camera.LastSequence) return PlayercamPushResult.Invalid;
            // The id is recorded even if the frame is then refused for lacking a key frame, so
            // resending that id returns Invalid.
            camera.HasSequence = true; camera.LastSequence = info.FrameId;
            if (camera.NeedKeyframe && !info.KeyFrame) return PlayercamPushResult.NeedKeyframe;
            var now = time.GetTimestamp(); TrimAge(now);
            while (bytes + data.Length > memoryLimit && EvictOldest()) { }
            // When eviction cannot make room, the frame is lost and the camera must restart on a
            // key frame.
            if (bytes + data.Length > memoryLimit) { camera.NeedKeyframe = true; return PlayercamPushResult.MemoryLimit; }
            var frame = new Frame(cameraId, info, now, data.ToArray());
            camera.Frames.AddLast(frame); bytes += frame.Wire.Length; camera.NeedKeyframe = false;
            return PlayercamPushResult.Accepted;
        }
    }
    public PlayercamFrameLease? Read(Guid cameraId, PlayercamPlaybackCursor cursor, out bool reset, out bool available)
    {
        lock (gate)
        {
            reset = false; available = false; var now = time.GetTimestamp(); TrimAge(now);
            if (!cameras.TryGetValue(cameraId, out var camera) || camera.Frames.First is null) return null;
            // The cursor resets when it never started, follows another epoch, owner or revision,
            // or sits before the oldest buffered id because trimming passed it.
            var needReset = !cursor.Started || cursor.Epoch != camera.Epoch || cursor.Owner != camera.Owner
                || cursor.Revision != revision || cursor.Sequence < camera.Frames.First.Value.Info.FrameId;
            LinkedListNode<Frame>? selectedNode = null;
            if (needReset)
            {
                // A reset picks the newest due key frame, which joins near the live edge rather
                // than replaying the whole buffer.
                for (var node = camera.Frames.First; node is not null; node = node.Next)
                {
                    if (Due(node.Value, now) && node.Value.Info.KeyFrame) selectedNode = node;
                }
                if (selectedNode is null) return null;
                cursor.Epoch = camera.Epoch; cursor.Owner = camera.Owner; cursor.Revision = revision; cursor.Started = true; reset = true;
            }
            else
            {
                for (var node = camera.Frames.First; node is not null; node = node.Next)
                {
                    if (node.Value.Info.FrameId <= cursor.Sequence) continue;
                    selectedNode = node; break;
                }
            }
            available = cursor.Started;
            if (selectedNode is null || !Due(selectedNode.Value, now)) return null;
            var frame = selectedNode.Value;
            // The lease counts as a reader until it is disposed.
            cursor.Sequence = frame.Info.FrameId; frame.Readers++;
            return new PlayercamFrameLease(frame.Wire, () => Release(frame));
        }
    }
    private bool Due(Frame frame, long now) => time.GetElapsedTime(frame.Arrival, now) >= TimeSpan.FromSeconds(delaySeconds);
    private void Release(Frame frame)
    {
        lock (gate)
        {
            frame.Readers--;
            if (frame.Retired && frame.Readers == 0) bytes -= frame.Wire.Length;
        }
    }
    private sealed class Camera(long owner)
    {
        internal long Owner = owner;
        internal Guid Epoch;
        internal uint LastSequence;
        internal bool HasSequence;
        internal bool NeedKeyframe = true;
        internal readonly LinkedList<Frame> Frames = new();
        internal LinkedListNode<Frame>? LastDue;
    }
    private sealed class Frame(Guid camera, PlayercamFrameInfo info, long arrival, byte[] wire)
    {
        internal readonly Guid Camera = camera;
        internal readonly PlayercamFrameInfo Info = info;
        internal readonly long Arrival = arrival;
        internal readonly byte[] Wire = wire;
        internal int Readers;
        internal bool Retired;
    }
}
public sealed class PlayercamFrameLease(ReadOnlyMemory<byte> data, Action release) : IDisposable
{
    private Action? current = release;
    public ReadOnlyMemory<byte> Data { get; } = data;
    /// <summary>
    /// Exchange gives the release action to the first Dispose only, so Readers is decremented once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref current, null)?.Invoke();
}
