namespace Plugins.Socket;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

/// <summary>
/// Implementation for IDocumentRetreiver interface for retreiving document information.
/// </summary>
public class SocketDocumentRetreiver : IDocumentRetreiver
{
    private readonly DocumentSocketServer _server;

    public SocketDocumentRetreiver()
    {
        _server = new DocumentSocketServer();
    }

    /// <summary>
    /// Returns document info from application if document is not available return value is null.
    /// </summary>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
    }
}
