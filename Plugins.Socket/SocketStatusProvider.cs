namespace Plugins.Socket;

using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Higher)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    /// <inheritdoc />
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
    {
        var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
        return isPrivate == null ? null : isPrivate == false ? ApplicationStatus.Public : ApplicationStatus.Private;
    }
}
