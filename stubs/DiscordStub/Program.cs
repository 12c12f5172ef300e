// Stands in for the Discord desktop client: run it, then start dorviDex with the same
// XDG_RUNTIME_DIR (or give the folder as first argument); each activity is printed and, with a
// second argument, appended to that file.
using System.Text.Encodings.Web;
using DiscordStub;

var folder = args.Length > 0 ? args[0] : DiscordIpcStub.DefaultFolder;
var file = args.Length > 1 ? args[1] : null;
await using var stub = new DiscordIpcStub(folder, activity =>
{
    var line = activity is null ? "activity cleared" : "activity " + activity.ToJsonString(new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    Console.WriteLine(line);
    if (file is not null) File.AppendAllText(file, line + Environment.NewLine);
});
Console.WriteLine("Discord stub listening on " + Path.Combine(folder, "discord-ipc-0"));
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
