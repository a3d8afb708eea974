/*
 * Sends browser messages over a WebSocket to the listener on local port 12345, then checks what
 * the document and status commands answer from them. Send opens a connection, sends one JSON text
 * message and closes, with pauses between those steps. WaitFor repeats a command until the
 * expected answer comes or about five seconds pass, since an answer may lag behind its message.
 */
using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace Tests;

public class SocketTests
{
    private static async Task Send(string json)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri("ws://127.0.0.1:12345/"), CancellationToken.None);
        // websocket-sharp on .NET drops a message that comes while it still opens the connection or once it closes it.
        await Task.Delay(300);
        await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        await Task.Delay(300);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }

    private static string WaitFor(TestHost host, string command, string expected)
    {
        var answer = "";
        // At most 50 tries, 100 ms apart; the last answer is returned even if it never matched, so
        // the caller's assert shows it.
        for (var i = 0; i < 50 && answer != expected; i++, Thread.Sleep(100))
            answer = host.Run(command);
        return answer;
    }

    [Fact]
    public async Task Document_comes_from_the_last_browser_message_of_the_process()
    {
        using var host = new TestHost();
        // Reading Host builds the plugin host, so the listener is open before Send connects.
        _ = host.Host;
        // One message is keyed by process id and the other by process name alone; the group is the
        // host part of the URL.
        await Send("""{"ProcessId":4242,"Url":"https://example.org/page?q=1","Title":"Page"}""");
        await Send("""{"ProcessName":"msedge","Url":"https://news.example.com/a"}""");

        Assert.Equal("SocketDocumentRetreiver: example.org | https://example.org/page?q=1 | text",
            WaitFor(host, "document chrome 4242 - Page", "SocketDocumentRetreiver: example.org | https://example.org/page?q=1 | text"));
        // A message naming msedge but no id answers for an msedge window with any id, here 77.
        Assert.Equal("SocketDocumentRetreiver: news.example.com | https://news.example.com/a | text",
            WaitFor(host, "document msedge 77 - News", "SocketDocumentRetreiver: news.example.com | https://news.example.com/a | text"));
        // No message was sent for this process, so there is no document.
        Assert.Equal("none", host.Run("document chrome 1 - Other"));
    }

    [Fact]
    public async Task Status_is_private_or_public_from_the_last_message()
    {
        using var host = new TestHost();
        _ = host.Host;
        await Send("""{"ProcessId":51,"Url":"https://example.org/","IsPrivate":true}""");
        await Send("""{"ProcessId":52,"Url":"https://example.org/","IsPrivate":false}""");

        Assert.Equal("Private", WaitFor(host, "status chrome 51", "Private"));
        Assert.Equal("Public", WaitFor(host, "status chrome 52", "Public"));
        // No message came for process 53, so its status stays unknown.
        Assert.Equal("unknown", host.Run("status chrome 53"));
    }
}
