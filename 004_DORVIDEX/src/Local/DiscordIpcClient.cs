/*
 * Connects to a running local Discord client over its IPC endpoint (a named pipe on Windows, a
 * Unix socket elsewhere) and sends rich-presence activity updates to it. Every frame is an 8-byte
 * header of two little-endian int32 values, opcode then body length, followed by a JSON body.
 * OpenAsync finishes the handshake before the constructor starts ReadLoop, which from then on is
 * the only reader of the stream. ReadLoop answers pings and completes the SetActivityAsync call
 * whose nonce matches a reply. Both of them write through one semaphore so that their frames never
 * interleave.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using static DORVIDEX.Localization.UiText;

namespace DORVIDEX.Local;

public sealed class DiscordIpcClient : IDiscordPresenceClient, IAsyncDisposable {
 const string ApplicationId="YOUR_DISCORD_APPLICATION_ID";
 /// <summary>
 /// Null properties are left out of the JSON, so an activity with a null State sends no state
 /// field.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull};
 readonly Stream pipe;
 readonly Task reader;
 readonly CancellationTokenSource stop=new();
 /// <summary>
 /// Count of one: only a single frame write can be in progress at a time.
 /// </summary>
 readonly SemaphoreSlim writer=new(1);
 /// <summary>
 /// Maps each request nonce to its waiter. SetActivityAsync adds and removes entries, and ReadLoop
 /// completes or fails them.
 /// </summary>
 readonly ConcurrentDictionary<string,TaskCompletionSource> pending=new();
 DiscordIpcClient(Stream pipe){this.pipe=pipe;reader=ReadLoop();}
 /// <summary>
 /// Tries discord-ipc-0 through discord-ipc-9 in order. An endpoint that is missing or times out
 /// moves on to the next index. Any other error, including cancellation, disposes the stream and
 /// rethrows. A handshake failure on the first endpoint that connects is passed to the caller and
 /// does not lead to trying the next index.
 /// </summary>
 public static async Task<IDiscordPresenceClient> ConnectAsync(CancellationToken token){
  // Elsewhere Discord listens on the Unix socket discord-ipc-N in the first folder named by
  // XDG_RUNTIME_DIR, TMPDIR, TMP or TEMP, else /tmp.
  if(!OperatingSystem.IsWindows()){var folder=new[]{"XDG_RUNTIME_DIR","TMPDIR","TMP","TEMP"}.Select(Environment.GetEnvironmentVariable).FirstOrDefault(v=>!string.IsNullOrEmpty(v))??"/tmp";
   for(int i=0;i<10;i++){var socket=new Socket(AddressFamily.Unix,SocketType.Stream,ProtocolType.Unspecified);try{await socket.ConnectAsync(new UnixDomainSocketEndPoint(Path.Combine(folder,"discord-ipc-"+i)),token).ConfigureAwait(false);}
   catch(SocketException){socket.Dispose();continue;}catch{socket.Dispose();throw;}
   return await OpenAsync(new NetworkStream(socket,true),token).ConfigureAwait(false);}throw new IOException("Discord is not running.");}
  // Each pipe gets 80 ms to connect, so with no Discord running the loop gives up after about 800
  // ms.
  for(int i=0;i<10;i++){var pipe=new NamedPipeClientStream(".","discord-ipc-"+i,PipeDirection.InOut,PipeOptions.Asynchronous);try{await pipe.ConnectAsync(80,token).ConfigureAwait(false);}
  catch(TimeoutException){await pipe.DisposeAsync();continue;}catch{await pipe.DisposeAsync();throw;}
  return await OpenAsync(pipe,token).ConfigureAwait(false);}throw new IOException("Discord is not running.");
 }
 internal static async Task<DiscordIpcClient> OpenAsync(Stream pipe,CancellationToken token){
  // A single 2-second budget, linked to the caller's token, covers the whole handshake, including
  // any ping exchanges.
  try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(2));
   await WriteFrame(pipe,0,JsonSerializer.SerializeToUtf8Bytes(new{v=1,client_id=ApplicationId}),timeout.Token);
   int opcode;byte[] body;
   // Opcode 3 frames are answered with opcode 4 carrying the same body, and reading continues
   // until the first frame of another kind.
   while(true){(opcode,body)=await ReadFrame(pipe,timeout.Token);if(opcode!=3)break;await WriteFrame(pipe,4,body,timeout.Token);}
   // The handshake succeeds only with an opcode 1 frame whose cmd is DISPATCH and whose evt is
   // READY. On any failure the stream is disposed, so the caller never receives a half-open
   // connection.
   if(opcode!=1)throw new IOException("Discord handshake failed.");
   using var doc=JsonDocument.Parse(body);var root=doc.RootElement;
   if(!root.TryGetProperty("cmd",out var cmd)||cmd.GetString()!="DISPATCH"||!root.TryGetProperty("evt",out var evt)||evt.GetString()!="READY")throw new IOException("Discord did not confirm the application.");
   return new DiscordIpcClient(pipe);
  }catch{await pipe.DisposeAsync();throw;}
 }
 public async Task SetActivityAsync(DiscordCastingActivity activity,CancellationToken token){
  // Linked to both the caller and the client's stop token, with 2 seconds covering the send and
  // the wait for the reply.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token,stop.Token);timeout.CancelAfter(TimeSpan.FromSeconds(2));
  // The nonce is registered before sending, so a reply that arrives early is still matched.
  // Asynchronous continuations keep the caller's code off the ReadLoop thread.
  var nonce=Guid.NewGuid().ToString("N");var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);pending[nonce]=completion;
  try{var body=JsonSerializer.SerializeToUtf8Bytes(new{cmd="SET_ACTIVITY",nonce,args=new{pid=Environment.ProcessId,activity=activity==null?null:new{details=activity.Details,state=activity.State,timestamps=new{start=activity.StartedAt},assets=new{large_image=activity.LargeImage,large_text=activity.LargeText,small_image="dorvidex_o",small_text="dorviDex"},buttons=new[]{new{label=T("dorviDex entdecken"),url="https://www.broadcast-tool.example/"}}}}},Json);
   await Send(1,body,timeout.Token).ConfigureAwait(false);await completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
  }finally{pending.TryRemove(nonce,out _);}
 }
 async Task ReadLoop(){
  // Opcode 4 is ignored, and any opcode other than 1, 3 or 4 ends the loop. A reply is matched
  // only by a string nonce: evt ERROR fails the waiter, cmd SET_ACTIVITY completes it, and other
  // replies are ignored. Any exception, including the cancellation triggered by DisposeAsync,
  // cancels stop and fails every pending waiter with IOException, so callers do not sit until
  // their timeout.
  try{while(!stop.IsCancellationRequested){var(opcode,body)=await ReadFrame(pipe,stop.Token).ConfigureAwait(false);
   if(opcode==3)await Send(4,body,stop.Token).ConfigureAwait(false);
   else if(opcode==4)continue;
   else if(opcode!=1)throw new IOException("Discord closed its IPC connection.");
   else{using var doc=JsonDocument.Parse(body);var root=doc.RootElement;if(root.TryGetProperty("nonce",out var nonce)&&nonce.ValueKind==JsonValueKind.String&&pending.TryGetValue(nonce.GetString()!,out var tcs)){if(root.TryGetProperty("evt",out var evt)&&evt.GetString()=="ERROR")tcs.TrySetException(new IOException("Discord rejected the activity."));else if(root.TryGetProperty("cmd",out var cmd)&&cmd.GetString()=="SET_ACTIVITY")tcs.TrySetResult();}}}}catch(Exception)
  {stop.Cancel();foreach(var p in pending.Values)p.TrySetException(new IOException("Discord IPC disconnected."));}
 }
 async Task Send(int opcode,byte[] body,CancellationToken token){await writer.WaitAsync(token).ConfigureAwait(false);try{await WriteFrame(pipe,opcode,body,token).ConfigureAwait(false);}finally{writer.Release();}}
 /// <summary>
 /// Header and body go into one buffer so the frame is sent in a single write. For example, a
 /// 20-byte body gives 28 bytes: opcode in bytes 0–3, the value 20 in bytes 4–7.
 /// </summary>
 internal static async Task WriteFrame(Stream stream,int opcode,byte[] body,CancellationToken token){var head=new byte[8+body.Length];BinaryPrimitives.WriteInt32LittleEndian(head,opcode);BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(4),body.Length);body.CopyTo(head,8);await stream.WriteAsync(head,token).ConfigureAwait(false);await stream.FlushAsync(token).ConfigureAwait(false);}
 /// <summary>
 /// Body lengths outside 0 to 65536 are rejected before any allocation. If the stream ends
 /// mid-frame, ReadExactlyAsync throws.
 /// </summary>
 internal static async Task<(int,byte[])> ReadFrame(Stream stream,CancellationToken token){var head=new byte[8];await stream.ReadExactlyAsync(head,token).ConfigureAwait(false);var len=BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));if(len<0||len>64*1024)throw new InvalidDataException("Invalid Discord IPC frame size.");var body=new byte[len];await stream.ReadExactlyAsync(body,token).ConfigureAwait(false);return(BinaryPrimitives.ReadInt32LittleEndian(head),body);}
 /// <summary>
 /// Cancelling first and then closing the stream unblocks a pending read, so awaiting the reader
 /// finishes before the semaphore and token source are disposed.
 /// </summary>
 public async ValueTask DisposeAsync(){stop.Cancel();await pipe.DisposeAsync().ConfigureAwait(false);await reader.ConfigureAwait(false);stop.Dispose();writer.Dispose();}
}
