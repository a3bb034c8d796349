// Stand-in for the host program: its registries keep what the plug-ins register, by name.
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client;

public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
{
    private readonly Dictionary<string, Func<Timeline>> timelineFactories = [];
    private readonly List<(string TimelineTypeName, Func<TimelineEntity> Factory, Type EntityType)> entityFactories = [];

    public Dictionary<string, TimelineType> TimelineTypes { get; } = [];
    public Dictionary<string, SourceType> SourceTypes { get; } = [];
    public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = [];
    public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = [];
    public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = [];

    public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory) => timelineFactories[timelineTypeName] = factory;

    public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;

    public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) where T : TimelineEntity =>
        entityFactories.Add((timelineTypeName, factory, typeof(T)));

    public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

    public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

    public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

    public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) =>
        AddTimelineViewModelFactories[sourceTypeName] = factory;

    public Timeline Create(string timelineTypeName, string sourceTypeName)
    {
        if (!timelineFactories.TryGetValue(timelineTypeName, out var factory))
            throw new InvalidOperationException($"No timeline factory is registered for '{timelineTypeName}'.");
        var timeline = factory();
        timeline.SourceTypeName = sourceTypeName;
        return timeline;
    }

    public T Create<T>(Timeline timeline) where T : TimelineEntity, new()
    {
        var registered = entityFactories.FirstOrDefault(f => f.TimelineTypeName == timeline.TypeName && typeof(T).IsAssignableFrom(f.EntityType));
        return registered.Factory == null ? new T() : (T)registered.Factory();
    }
}

public class Translator : ITranslator
{
    public string GetTranslation(string key) => key;
}
