// Stand-in for the host program's SDK (timelines, entities and their registries): only what the plug-ins call.
using System.Text.Json;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins
{
    public class TimelineEntity
    {
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        public string DisplayName { get; set; }
        public Group Group { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : Plugins.TimelineEntity
    {
        public string GroupId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(object spec, string name, Func<string> getDisplayName)
    {
        public object Spec { get; } = spec;
        public string Name { get; } = name;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string CredentialsEmail { get; set; }
        public string CredentialsPassword { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public Dictionary<string, object> Properties { get; } = [];

        private string displayName;
        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        // Stored properties come back as JSON from the host's database; they are read as the type asked for.
        public T GetPropertyValueOrDefault<T>(string name) =>
            !Properties.TryGetValue(name, out var value) || value == null ? default
            : value is JsonElement json ? json.Deserialize<T>() : (T)value;
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : TimelineEntity, new();
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory);
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) where T : TimelineEntity;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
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

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public class SourceType(string name, Func<string> getDisplayName, int order)
    {
        public string Name { get; } = name;
        public int Order { get; } = order;
        public string DisplayName => getDisplayName();
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, Views.DayView.IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<Views.WizardModel<Views.TimelineEditorWizardState>> factory);
    }
}
