// Stand-in for the host application's timeline types, registries and saved timelines.
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Has no translations: a key stands for its text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string DisplayKey { get; set; }

        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public Group Group { get; set; }

        public string TooltipDescription { get; set; }

        public string DetailsDescription { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities.ToArray();

        public Folder[] Folders { get; } = folders;

        public object Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Presenters.Dialogs.SourceTab
{
    using Finkit.ManicTime.Client.Plugins;

    public enum SourceTypeGroupType
    {
        Local,
        Online
    }

    public class SourceType(string name, Func<string> getDisplayName, SourceTypeGroupType groupType)
    {
        public string Name { get; } = name;

        public Func<string> GetDisplayName { get; } = getDisplayName;

        public SourceTypeGroupType GroupType { get; } = groupType;

        public string HelpTopic { get; private set; }

        public string Icon32Path { get; private set; }

        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }

        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }

        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel);
    }

    /// <summary>What the plugins register for each source type, keyed by its name.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, SourceType> SourceTypes { get; } = new();

        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel) =>
            AddTimelineViewModelFactories[sourceTypeName] = () => createViewModel();
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(string spec, string typeName, Func<string> getDisplayName)
    {
        public string Spec { get; } = spec;

        public string TypeName { get; } = typeName;

        public bool AllowMultipleInstances { get; private set; }

        /// <summary>The timelines that the plugin gives this type from the start.</summary>
        public List<Timeline> Timelines { get; } = new();

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();

        public void RegisterTimeline(Timeline timeline) => Timelines.Add(timeline);
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public ConcurrentDictionary<string, object> Properties { get; } = new();

        public TimelineType TimelineType { get; } = timelineType;

        public string TypeName { get; } = typeName;

        public string GenericTypeName { get; } = genericTypeName;

        public string DisplayName { get; set; }

        public string Name => string.IsNullOrEmpty(DisplayName) ? getDefaultDisplayName(this) : DisplayName;

        public TimeSpan UpdateInterval { get; set; }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();

        public long Timestamp { get; set; }

        /// <summary>The source type name's part after the '/'.</summary>
        public string ActivityFetcherName => SourceTypeName?.Substring(SourceTypeName.IndexOf('/') + 1);

        /// <summary>A property's value as T; values read from JSON are converted once and kept.</summary>
        public T GetPropertyValueOrDefault<T>([CallerMemberName] string name = null)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            var converted = JToken.FromObject(value).ToObject<T>();
            Properties[name] = converted;
            return converted;
        }
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string sourceTypeName, Func<T> createEntity) where T : Activity;
    }

    /// <summary>The timeline types, timeline factories and entity factories that the plugins register, by name.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();

        private readonly Dictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly Dictionary<string, Func<Activity>> _entityFactories = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline =>
            _timelineFactories[timelineTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory<T>(string sourceTypeName, Func<T> createEntity) where T : Activity =>
            _entityFactories[sourceTypeName] = createEntity;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            var timeline = _timelineFactories[timelineTypeName]();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) =>
            typeof(T) == typeof(Activity) ? (T)(object)_entityFactories[timeline.SourceTypeName]() : Activator.CreateInstance<T>();
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>The saved timelines: timelines.json in the data folder.</summary>
    public class TimelinesMessageClient(GlobalAppSettings settings)
    {
        private readonly List<Timeline> _timelines = new();

        private string FilePath => Path.Combine(settings.GetSnapshot().DataDir(), "timelines.json");

        public IReadOnlyList<Timeline> LoadTimelines(ITimelineFactory timelineFactory)
        {
            lock (_timelines)
            {
                _timelines.Clear();
                if (File.Exists(FilePath))
                {
                    foreach (var saved in JsonConvert.DeserializeObject<SavedTimeline[]>(File.ReadAllText(FilePath)))
                    {
                        var timeline = timelineFactory.Create(saved.SourceTypeName, saved.SourceTypeName);
                        timeline.DisplayName = saved.DisplayName;
                        timeline.TimelineKey = saved.TimelineKey ?? timeline.TimelineKey;
                        foreach (var property in saved.Properties ?? new())
                            timeline.Properties[property.Key] = property.Value is JValue value ? value.Value : property.Value;
                        _timelines.Add(timeline);
                    }
                }
                return _timelines.ToArray();
            }
        }

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (_timelines)
            {
                if (!_timelines.Contains(timeline))
                    _timelines.Add(timeline);
                timeline.Timestamp++;
                var saved = _timelines.Select(t => new SavedTimeline
                {
                    SourceTypeName = t.SourceTypeName,
                    DisplayName = t.DisplayName,
                    TimelineKey = t.TimelineKey,
                    Properties = t.Properties.ToDictionary(p => p.Key, p => p.Value == null ? null : JToken.FromObject(p.Value))
                });
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(saved, Formatting.Indented), Encoding.UTF8);
            }
            return Task.FromResult(timeline);
        }

        private class SavedTimeline
        {
            public string SourceTypeName { get; set; }

            public string DisplayName { get; set; }

            public string TimelineKey { get; set; }

            public Dictionary<string, JToken> Properties { get; set; }
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects the passwords that timelines keep.</summary>
    public interface IPE
    {
        string Decrypt(string protectedText);
    }

    /// <summary>The stand-in's protection: Base64 of the UTF-8 text.</summary>
    public class PE : IPE
    {
        public string Decrypt(string protectedText) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedText));
    }
}
