// Stands in for the network camera receiver (playercam/dorvidex-network-camera-receiver.exe) that
// NetworkCameraCapture starts: it reads {address, username, password} as one JSON line on stdin,
// fetches the camera's stream over HTTP(S) from the address's host, port and path (a stand-in
// camera serves it there), and writes one format tag byte from its Content-Type (1 H.264, 2 HEVC,
// 3 MJPEG) and then the raw stream to stdout. Exit codes: 1 connect failed, 2 format unsupported,
// 3 authentication failed.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var settings = JsonNode.Parse(Console.ReadLine() ?? "{}")!;
var address = new UriBuilder(settings["address"]!.GetValue<string>());
address.Scheme = address.Scheme is "rtsps" or "rtmps" or "https" ? "https" : "http";
var (user, password) = (settings["username"]!.GetValue<string>(), settings["password"]!.GetValue<string>());
using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
using var request = new HttpRequestMessage(HttpMethod.Get, address.Uri);
if (user.Length > 0) request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
try
{
    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return 3;
    if (!response.IsSuccessStatusCode) return 1;
    byte tag = response.Content.Headers.ContentType?.MediaType switch
    { "video/h264" => 1, "video/hevc" or "video/h265" => 2, "image/jpeg" or "video/x-motion-jpeg" => 3, _ => 0 };
    if (tag == 0) return 2;
    using var output = Console.OpenStandardOutput();
    output.WriteByte(tag);
    await (await response.Content.ReadAsStreamAsync()).CopyToAsync(output);
    return 0;
}
catch (Exception e) when (e is HttpRequestException or IOException) { return 1; }
