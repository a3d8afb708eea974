/*
 * Reports which folder a File Explorer window shows, for explorer processes only. GetDocumentInfo
 * opens the Shell.Application COM object and walks its open windows until one has the tracked
 * window handle. It returns that window's folder path, with the last folder name as the group, and
 * releases the shell object in every case.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// The folder that a File Explorer window shows, found among the shell's open windows by the window handle.
    /// </summary>
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerDocument)]
    public class FileExplorerRetriever : DocumentRetreiverBase
    {
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            object shell = null;
            try
            {
                // If no shell type is registered, the result is null instead of a document.
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                    return null;

                shell = Activator.CreateInstance(shellType);
                foreach (dynamic window in ((dynamic)shell).Windows())
                {
                    if (Convert.ToInt64(window.HWND) != application.WindowHandle.ToInt64())
                        continue;

                    string path = window.Document.Folder.Self.Path;
                    // For example, C:\Work\Reports\ trims to C:\Work\Reports and gives Reports; a
                    // drive root such as C:\ gives an empty name, so the full path becomes the
                    // group.
                    var folderName = Path.GetFileName(path.TrimEnd('\\'));
                    return new DocumentInfo
                    {
                        DocumentGroupName = string.IsNullOrEmpty(folderName) ? path : folderName,
                        DocumentName = path,
                        DocumentType = "folder"
                    };
                }
                return null;
            }
            catch (COMException)
            {
                // Shell failures yield no document rather than an exception.
                return null;
            }
            finally
            {
                if (shell != null)
                    Marshal.ReleaseComObject(shell);
            }
        }
    }
}
