// Stand-in for MAUI's BlazorWebView handler: a WebViewManager that shows the app's host page in a
// browser and talks to it over a WebSocket instead of a native web view's message channel.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.FileProviders;

namespace TalbeZa.Phone;

public sealed class BrowserWebView(IServiceProvider services, Uri appBaseUri, IFileProvider files, string hostPage)
    : WebViewManager(services, Microsoft.AspNetCore.Components.Dispatcher.CreateDefault(), appBaseUri, files, new JSComponentConfigurationStore(), hostPage)
{
    /// <summary>
    /// Goes before blazor.webview.js in the host page: window.external over the socket, Blazor
    /// started once it is open, and "resumed" sent when the page becomes visible again.
    /// </summary>
    public const string Bridge = """
        <script>
        (() => {
            const socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '/_phone');
            const receivers = [];
            window.external = {
                sendMessage: message => socket.send('ipc:' + message),
                receiveMessage: callback => receivers.push(callback),
            };
            socket.onmessage = event => {
                if (event.data.startsWith('navigate:')) location.href = event.data.substring(9);
                else receivers.forEach(receive => receive(event.data.substring(4)));
            };
            // The socket can open before blazor.webview.js has run.
            socket.onopen = () => window.Blazor ? Blazor.start() : addEventListener('load', () => Blazor.start());
            document.addEventListener('visibilitychange', () => {
                if (document.visibilityState === 'visible' && socket.readyState === WebSocket.OPEN) socket.send('resumed');
            });
        })();
        </script>
        """;

    private Channel<string> outbox = Channel.CreateUnbounded<string>();

    /// <summary>Raised when the page says it is visible again.</summary>
    public event Action? Resumed;

    protected override void NavigateCore(Uri absoluteUri) => outbox.Writer.TryWrite("navigate:" + absoluteUri);

    protected override void SendMessage(string message) => outbox.Writer.TryWrite("ipc:" + message);

    /// <summary>Serves one page's socket; a newer page (a reload) takes over from the older one.</summary>
    public async Task ConnectAsync(WebSocket socket)
    {
        outbox.Writer.TryComplete();
        var mine = outbox = Channel.CreateUnbounded<string>();
        var sending = Task.Run(async () =>
        {
            await foreach (var message in mine.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default);
        });

        var buffer = new byte[64 * 1024];
        var text = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try { result = await socket.ReceiveAsync(buffer, default); }
            catch (WebSocketException) { break; }
            if (result.MessageType == WebSocketMessageType.Close)
                break;
            text.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            var message = Encoding.UTF8.GetString(text.ToArray());
            text.SetLength(0);
            if (message == "resumed")
                Resumed?.Invoke();
            else if (message.StartsWith("ipc:"))
                MessageReceived(appBaseUri, message[4..]);
        }
        mine.Writer.TryComplete();
        await sending.ContinueWith(_ => { });
    }

    /// <summary>A GET of the page: a file of the app's web root, the framework's script, or the host page.</summary>
    public async Task ServeAsync(HttpContext http)
    {
        var uri = new Uri(appBaseUri, http.Request.Path.Value!.TrimStart('/') + http.Request.QueryString);
        if (!TryGetResponseContent(uri.ToString(), allowFallbackOnHostPage: true, out var status, out _,
                out var content, out var headers))
        {
            http.Response.StatusCode = 404;
            return;
        }
        http.Response.StatusCode = status;
        http.Response.Headers.CacheControl = "no-cache";
        var type = headers.TryGetValue("Content-Type", out var contentType) ? contentType : "application/octet-stream";
        http.Response.ContentType = type;
        await using (content)
        {
            if (!type.StartsWith("text/html"))
            {
                await content.CopyToAsync(http.Response.Body);
                return;
            }
            var page = await new StreamReader(content).ReadToEndAsync();
            var at = page.IndexOf("<script src=\"_framework/blazor.webview.js\"", StringComparison.Ordinal);
            await http.Response.WriteAsync(at < 0 ? page : page.Insert(at, Bridge + "\n    "));
        }
    }
}
