/*
 * Registers a singleton document retriever that reports the drawing open in AutoCAD for the acad
 * process. GetDocumentInfo asks the running AutoCAD COM server for its active document's full path
 * and caches the result by window title. When the server answers with the retry-later error, the
 * cached entry for that title is returned instead; any other COM failure yields null.
 */
using System.Runtime.InteropServices;
using ManicTime;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoCAD;

public class AutoCADPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, AutoCADRetriever>();
    }
}

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Clear)]
public class AutoCADRetriever : DocumentRetreiverBase
{
    private const uint RpcServerCallRetryLater = 0x8001010A;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        // The match is case-insensitive, so "ACAD" also qualifies.
        return string.Equals(application.ProcessName, "acad", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        try
        {
            var documentInfo = GetOpenedDocument();
            if (documentInfo != null)
                _AutoCadDocuments[application.WindowTitle] = documentInfo;
            return documentInfo;
        }
        catch (COMException ex) when (unchecked((uint)ex.ErrorCode) == RpcServerCallRetryLater)
        {
            // AutoCAD is busy: the document last seen in this window is still open.
            return _AutoCadDocuments.GetValueOrDefault(application.WindowTitle);
        }
        catch (COMException)
        {
            // Other COM failures report no document and leave the cache untouched.
            return null;
        }
    }

    private DocumentInfo? GetOpenedDocument()
    {
        DocumentInfo? documentInfo = null;
        dynamic? autocadApp = null;
        try
        {
            autocadApp = Finkit.ManicTime.Common.Win32.COM.MarshalEx.GetActiveObject("AutoCAD.Application");
            
            dynamic comObject = Finkit.ManicTime.Common.Win32.COM.ReflectionDynamicWrapperExtension.Unwrap(autocadApp).ActiveDocument;
            dynamic currentDocument = Finkit.ManicTime.Common.Win32.COM.ReflectionDynamicWrapperExtension.Unwrap(comObject).FullName;
            // A null or empty full name returns no document and skips caching.
            if (string.IsNullOrEmpty(currentDocument))
                return null;

            // For example, a full name of C:\work\plan.dwg gives the group name "plan".
            documentInfo = new DocumentInfo
            {
                DocumentGroupName = System.IO.Path.GetFileNameWithoutExtension(currentDocument),
                DocumentName = currentDocument,
                DocumentType = "file"
            };
        }
        finally
        {
            // The finally block releases the application reference even when reading a property
            // throws.
            if (autocadApp != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(autocadApp);
        }
        return documentInfo;
    }

    /// <summary>
    /// Entries are never removed, so a window title keeps its last seen document.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> _AutoCadDocuments = new();
}
