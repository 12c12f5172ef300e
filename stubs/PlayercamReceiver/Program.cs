// Stands in for the playercam receiver (playercam/dorvidex-playercam-receiver.exe) that
// PlayercamReceiverProcess starts: one JSON object a line on stdin/stdout. Each "start" is
// answered with a "connected" state and then a synthetic camera's VP8 keyframe (16×16) every
// 100 ms until its "stop" (with the same owner) or the end of input.
using System.Text.Json;
using System.Text.Json.Nodes;

byte[] keyFrame = [0, 0, 0, 0x9d, 0x01, 0x2a, 16, 0, 16, 0];
var sources = new Dictionary<Guid, (long Owner, Guid Epoch)>();
var input = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        var message = JsonNode.Parse(line)!;
        var (source, owner) = (message["source"]!.GetValue<Guid>(), message["owner"]!.GetValue<long>());
        lock (sources)
            if (message["type"]?.GetValue<string>() == "start")
            {
                sources[source] = (owner, Guid.NewGuid());
                Write(new { type = "state", source, owner, state = "connected", candidateType = "host" });
            }
            else if (message["type"]?.GetValue<string>() == "stop" && sources.GetValueOrDefault(source).Owner == owner)
                sources.Remove(source);
    }
});
for (uint timestamp = 0; !input.IsCompleted; timestamp += 9000)
{
    lock (sources)
        foreach (var (source, run) in sources)
            Write(new { type = "frame", source, owner = run.Owner, epoch = run.Epoch, keyFrame = true, timestamp, payload = keyFrame });
    await Task.Delay(100);
}

static void Write(object message) => Console.WriteLine(JsonSerializer.Serialize(message));
