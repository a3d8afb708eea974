namespace Plugins.Socket;

using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

public partial class DocumentSocketServer
{
    private readonly object _serverLock = new object();

    /// <summary>
    /// Starts the websocket server on the socket port with the document behaviour when none is listening.
    /// </summary>
    private void EnsureServerRunning()
    {
        lock (_serverLock)
        {
            if (_webSocketServer?.IsListening == true)
                return;

            try
            {
                _webSocketServer = new WebSocketServer(_socketPort);
                _webSocketServer.AddWebSocketService<DocumentExtension>("/");
                _webSocketServer.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError($"Document socket server could not listen on port {_socketPort}.", ex);
            }
        }
    }
}
