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
            if (_wssv?.IsListening == true)
                return;

            try
            {
                _wssv = new WebSocketServer(_socketPort);
                _wssv.AddWebSocketService<DocumentExtension>("/");
                _wssv.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError($"Document socket server could not listen on port {_socketPort}.", ex);
            }
        }
    }
}
