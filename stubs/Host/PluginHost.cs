// Stand-in for the host program: loads the plugins as the host does and drives their jobs from typed commands.
using System.Globalization;
using System.Reflection;
using System.Text;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Presenters.Dialogs.SourceTab;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Host;

public sealed class PluginHost : IDisposable
{
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);

    private readonly GlobalAppSettings _settings;
    private readonly SourceTypeRegistry _sourceTypes = new();
    private readonly ServiceProvider _services;
    private readonly List<object> _plugins = new();
    private readonly IReadOnlyList<Timeline> _timelines;

    public PluginHost(string dataDir)
    {
        _settings = new GlobalAppSettings(Path.GetFullPath(dataDir));
        var timelineTypes = new TimelineTypeRegistry();
        var services = new ServiceCollection()
            .AddSingleton(_settings)
            .AddSingleton<ITranslator, Translator>()
            .AddSingleton<ITimelineTypeRegistry>(timelineTypes)
            .AddSingleton<ITimelineFactory>(timelineTypes)
            .AddSingleton<ITimelineEntityFactory>(timelineTypes)
            .AddSingleton<ISourceTypeRegistry>(_sourceTypes)
            .AddSingleton<TimelinesMessageClient>()
            .AddSingleton<IPE, PE>();

        var plugins = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll").Order()
            .Select(Assembly.LoadFrom)
            .Select(assembly => (Types: LoadableTypes(assembly), Context: CreateContext(assembly, dataDir)))
            .ToArray();
        foreach (var (types, context) in plugins)
        {
            foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                ((IServiceConfigurator)CreateWithContext(type, context, Activator.CreateInstance)).ConfigureServices(services);
        }
        foreach (var serviceType in services.Select(s => s.ServiceType).Where(t => !t.ContainsGenericParameters).Distinct().ToArray())
            AddFuncMethod.MakeGenericMethod(serviceType).Invoke(null, [services]);

        _services = services.BuildServiceProvider();
        foreach (var (types, context) in plugins)
        {
            foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                _plugins.Add(CreateWithContext(type, context, (t, args) => ActivatorUtilities.CreateInstance(_services, t, args)));
        }
        _timelines = _services.GetRequiredService<TimelinesMessageClient>().LoadTimelines(timelineTypes);
    }

    public string Execute(string commandLine)
    {
        var words = commandLine.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            return words[0] switch
            {
                "document" => Document(words[1], int.Parse(words[2]), words[3] == "-" ? null : int.Parse(words[3]), words.ElementAtOrDefault(4) ?? ""),
                "status" => Status(words[1], int.Parse(words[2])),
                "dayview" => DayView(ParseDate(words[1])),
                "activities" => Activities(ParseDate(words[1]), ParseDate(words[2])),
                _ => $"unknown command: {words[0]}"
            };
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException)
        {
            return "usage: document PROCESS PID VERSION|- TITLE | status PROCESS PID | dayview yyyy-MM-dd | activities yyyy-MM-dd yyyy-MM-dd | quit";
        }
    }

    private string Document(string processName, int processId, int? version, string windowTitle)
    {
        var application = new ApplicationInfo
        {
            ProcessName = processName,
            ProcessId = processId,
            ProductMajorPart = version,
            WindowTitle = windowTitle
        };
        var retrievers = _services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            DocumentInfo document;
            try
            {
                document = retriever.GetDocument(application);
            }
            catch (Exception e)
            {
                // A retriever that fails is logged; the next one is asked.
                ApplicationLog.WriteError(e);
                continue;
            }
            if (document != null)
                return $"{retriever.GetType().Name}: {document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType}";
        }
        return "none";
    }

    private string Status(string processName, int processId)
    {
        var process = new ActiveProcess { ProcessName = processName, ProcessId = processId };
        var status = _services.GetServices<IApplicationStatusProvider>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority)
            .Select(p => p.GetApplicationStatus(process, 0))
            .FirstOrDefault(s => s != null);
        return status?.ToString() ?? "unknown";
    }

    private string DayView(DateTime day)
    {
        var dayStartShift = _settings.GetSnapshot().GetDayStartShift();
        var (from, to) = (day + dayStartShift, day.AddDays(1) + dayStartShift);
        return ForEachTimeline(_sourceTypes.DayViewLoaders, (loader, timeline) =>
        {
            var done = new TaskCompletionSource<(DayViewLoadResult Result, Exception Error)>();
            loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
                (results, error) => done.TrySetResult((results.GetValueOrDefault(timeline), error)));
            if (!done.Task.Wait(LoadTimeout))
                throw new TimeoutException("the day view loader did not answer");
            var (result, error) = done.Task.Result;
            // The day view shows the activities of its day.
            return result?.Activities.Where(a => a.EndTime > from && a.StartTime < to).ToArray()
                   ?? throw error ?? new Exception("the day view loader gave no result");
        });
    }

    private string Activities(DateTime from, DateTime to) =>
        ForEachTimeline(_sourceTypes.ActivityFetchers, (fetcher, timeline) =>
            fetcher.Enumerate(timeline, DateHandling.DateToInt(from), DateHandling.DateToInt(to), null, DefaultNodeBehavior.Include).ToArray());

    private string ForEachTimeline<T>(Dictionary<string, T> bySourceType, Func<T, Timeline, Activity[]> load)
    {
        var text = new StringBuilder();
        foreach (var timeline in _timelines)
        {
            text.AppendLine($"timeline {timeline.DisplayName} ({timeline.SourceTypeName})");
            try
            {
                foreach (var activity in load(bySourceType[timeline.SourceTypeName], timeline).OrderBy(a => a.StartTime))
                    text.AppendLine(Format(activity));
            }
            catch (Exception e)
            {
                text.AppendLine($"failed: {(e is AggregateException ? e.InnerException : e).Message}");
            }
        }
        return text.ToString().TrimEnd();
    }

    private static string Format(Activity activity) =>
        $"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.Group?.DisplayName} (#{activity.Group?.Color:X6})"
        + $" | {activity.DisplayName?.ReplaceLineEndings(" ")}{(activity.IsActive ? "" : " | inactive")}";

    private static DateTime ParseDate(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static PluginContext CreateContext(Assembly assembly, string dataDir)
    {
        var name = assembly.GetName().Name;
        var contentDir = Directory.CreateDirectory(Path.Combine(Path.GetFullPath(dataDir), "plugins", name)).FullName;
        return new PluginContext(name, Path.GetDirectoryName(assembly.Location), contentDir);
    }

    /// <summary>Creates the type, handing it the plugin's context where a constructor asks for one.</summary>
    private static object CreateWithContext(Type type, PluginContext context, Func<Type, object[], object> create) =>
        create(type, type.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(PluginContext))) ? [context] : []);

    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    private static readonly MethodInfo AddFuncMethod = typeof(PluginHost).GetMethod(nameof(AddFunc), BindingFlags.NonPublic | BindingFlags.Static);

    private static void AddFunc<T>(IServiceCollection services) => services.AddTransient<Func<T>>(s => () => s.GetRequiredService<T>());

    public void Dispose()
    {
        foreach (var plugin in _plugins.OfType<IDisposable>())
            plugin.Dispose();
        _services.Dispose();
        _settings.Dispose();
    }
}
