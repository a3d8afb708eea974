// Stand-in for the host application's tracker types: documents and application status.
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public int? ProcessId { get; set; }

        public string WindowTitle { get; set; }

        public IntPtr WindowHandle { get; set; }

        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }

        public string Title { get; set; }
    }

    public static class DocumentTypeNames
    {
        public const string TextDocument = "text";
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public enum DocumentCacheOption
    {
        PerDocument,
        NonBrowser,
        Clear,
        CacheUntilApplicationEnds,
        AllowProcessAndFocusWindowChangesWithinSameProcess
    }

    /// <summary>How the host caches a retriever's documents, and where it asks it (lowest call order first).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        public int CallOrder { get; set; }
    }

    /// <summary>A document remembered for the application window that it was found in, for a short while.</summary>
    public class DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption cacheOption)
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(2);

        private readonly DateTime _cachedAtUtc = DateTime.UtcNow;

        public ApplicationInfo Application { get; } = application;

        public DocumentInfo Document { get; } = document;

        public DocumentCacheOption CacheOption { get; } = cacheOption;

        public bool IsUpToDate() => CacheOption != DocumentCacheOption.Clear && DateTime.UtcNow - _cachedAtUtc < MaxAge;

        public bool IsMatch(ApplicationInfo application) =>
            string.Equals(application.ProcessName, Application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && application.ProcessId == Application.ProcessId
            && (CacheOption == DocumentCacheOption.AllowProcessAndFocusWindowChangesWithinSameProcess
                || application.WindowTitle == Application.WindowTitle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>A retriever for one kind of process: asks for the document only when the process is its own.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Public,
        Private
    }

    public enum ApplicationStatusPriority
    {
        Lower,
        Normal,
        Higher
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }

        public int? ProcessId { get; set; }
    }
}
