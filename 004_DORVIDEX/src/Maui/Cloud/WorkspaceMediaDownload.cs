/*
 * Buffers a workspace image download in memory with progress callbacks, rejecting anything over 4
 * MB or not matching its declared Content-Length.
 */
using DORVIDEX.Localization;
namespace DORVIDEX.Maui.Cloud;
internal static class WorkspaceMediaDownload
{
 /// <summary>
 /// 4194304 is 4 × 1024 × 1024 bytes.
 /// </summary>
 internal const int Limit=4194304;
 internal static async Task<byte[]> Read(HttpContent content,Action<long,long?> progress,CancellationToken cancel)
 {
  var expected=content.Headers.ContentLength;
  if(expected>Limit)throw new InvalidDataException(UiText.T("Ein Workspace-Bild ist größer als 4 MB und wurde nicht übernommen."));
  progress(0,expected);await using var source=await content.ReadAsStreamAsync(cancel);using var output=new MemoryStream();var buffer=new byte[81920];
  while(await source.ReadAsync(buffer,cancel) is var count and >0)
  {
   // Checked before writing, so no more than Limit or the declared length is ever buffered.
   if(output.Length+count>Limit||expected is {} length&&output.Length+count>length)throw new InvalidDataException(UiText.T("Die Größe des Workspace-Bildes stimmt nicht. Das Bild wurde nicht übernommen."));
   await output.WriteAsync(buffer.AsMemory(0,count),cancel);progress(output.Length,expected);
  }
  // A truncated body, such as 800 of 1000 declared bytes, fails here.
  cancel.ThrowIfCancellationRequested();if(expected is {} final && final!=output.Length)throw new InvalidDataException(UiText.T("Das Workspace-Bild wurde nicht vollständig übertragen. Bitte erneut synchronisieren."));
  return output.ToArray();
 }
}
