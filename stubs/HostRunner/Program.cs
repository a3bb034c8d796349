// The start: a stand-in for the host program. It does the host's part and no more: builds the container, runs every
// plug-in's service configurator, creates every [Plugin] class, then runs the command a user would trigger.
using System.Reflection;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace HostRunner;

public class Host
{
    public PluginRegistry Registry { get; } = new();
    public GlobalAppSettings Settings { get; } = new();
    public IServiceProvider Services { get; private set; }
    public Dictionary<string, PluginContext> Contexts { get; } = [];

    public static Host Load(string contentRoot)
    {
        var host = new Host();
        var services = new ServiceCollection()
            .AddSingleton(host.Registry)
            .AddSingleton<ITimelineTypeRegistry>(host.Registry)
            .AddSingleton<ISourceTypeRegistry>(host.Registry)
            .AddSingleton<ITimelineFactory>(host.Registry)
            .AddSingleton<ITimelineEntityFactory>(host.Registry)
            .AddSingleton<ITranslator, Translator>()
            .AddSingleton(host.Settings)
            .AddSingleton<IPE>()
            .AddSingleton<TimelinesMessageClient>();
        var plugins = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll").Order()
            .Select(file => Assembly.LoadFrom(file))
            .ToDictionary(assembly => assembly, LoadableTypes);
        var none = new ServiceCollection().BuildServiceProvider();
        foreach (var (assembly, types) in plugins)
        {
            var name = assembly.GetName().Name;
            var context = host.Contexts[name] = new PluginContext(name, Directory.CreateDirectory(Path.Combine(contentRoot, name)).FullName);
            foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(IServiceConfigurator).IsAssignableFrom(t)))
                ((IServiceConfigurator)ActivatorUtilities.CreateInstance(new PluginServices(none, context), type)).ConfigureServices(services);
        }
        host.Services = services.BuildServiceProvider();
        foreach (var (assembly, types) in plugins)
            foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                ActivatorUtilities.CreateInstance(new PluginServices(host.Services, host.Contexts[assembly.GetName().Name]), type);
        return host;
    }

    // WPF types can't load here: the plug-ins' views are left out.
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

    // What a plug-in is built with: its own context, a Func<T> for each service the host can build, and the container.
    private sealed class PluginServices(IServiceProvider services, PluginContext context) : IServiceProvider
    {
        public object GetService(Type type) =>
            type == typeof(PluginContext) ? context
            : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>)
                ? typeof(PluginServices).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [services])
                : services.GetService(type);

        private static Func<T> Factory<T>(IServiceProvider services) => services.GetRequiredService<T>;
    }

    public Timeline CreateTimeline(TimelineEntry entry)
    {
        var timeline = Registry.Create(entry.TimelineType, entry.SourceType);
        timeline.TimelineKey = entry.TimelineKey;
        timeline.DisplayName = entry.DisplayName;
        foreach (var (name, value) in entry.Properties ?? [])
            timeline.Properties[name] = value.ValueKind == JsonValueKind.String ? value.GetString() : value;
        // Sign-in is not rebuilt: a Google timeline starts with the token a finished sign-in leaves in the plug-in's store.
        if (entry.AccessToken != null)
            new FileDataStore(Contexts[(string)timeline.TimelineType.Spec].ContentDir, true).StoreAsync(entry.TimelineKey,
                new TokenResponse { AccessToken = entry.AccessToken, ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
        return timeline;
    }

    public IEnumerable<string> DayView(Timeline timeline, DateOnly day)
    {
        var loader = Registry.DayViewLoaders[timeline.SourceTypeName];
        var shift = Settings.GetDayStartShift();
        var loaded = new TaskCompletionSource<(DayViewLoadResult Result, Exception Error)>(TaskCreationOptions.RunContinuationsAsynchronously);
        loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, day.DayNumber.AsStartDateTime(shift), day.DayNumber.AsEndDateTime(shift),
            (results, error) => loaded.TrySetResult((results.GetValueOrDefault(timeline), error)));
        if (!loaded.Task.Wait(TimeSpan.FromSeconds(30)))
            return ["error: the day view loader gave no answer"];
        var (result, loadError) = loaded.Task.Result;
        return loadError != null ? [$"error: {loadError.Message}"] : result.Activities.OrderBy(a => a.StartTime).Select(Format);
    }

    public IEnumerable<string> Activities(Timeline timeline, DateOnly from, DateOnly to) =>
        Registry.ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, from.DayNumber, to.DayNumber, null, DefaultNodeBehavior.Include).Select(Format);

    public IEnumerable<string> Documents(string processName) =>
        Services.GetServices<IDocumentRetreiver>()
            .Select(retriever => retriever.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = 1 }))
            .Select(document => document == null ? "none" : $"{document.Name} {document.Path}");

    private static string Format(Activity a) =>
        $"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  {a.DisplayName}  [{a.Group?.DisplayName} #{a.Group?.Color:X6}]{(a.IsActive ? "" : "  inactive")}";
}

public record TimelineEntry(string TimelineType, string SourceType, string TimelineKey, string DisplayName, Dictionary<string, JsonElement> Properties, string AccessToken);

public static class Program
{
    public const string Usage = """
        usage: HostRunner [--data <calendar data.json>] <command>
          plugins                                      the source and timeline types the plug-ins registered
          dayview <timelines.json> <yyyy-MM-dd>        the day view of that day, per timeline
          activities <timelines.json> <from> <to>      the activities of a date range, per timeline
          document <process name> <project file>       the document that process has open (MS Project stand-in)
        --data starts the stand-in servers (Graph, EWS, Google) on this machine with that calendar data.
        """;

    public static int Main(string[] args) => Run(args, Console.Out);

    public static int Run(string[] args, TextWriter output)
    {
        if (args is ["--data", var dataFile, .. var rest])
        {
            var (server, address) = StandInServer.Server.Start(dataFile);
            using (server)
            {
                GoogleCalendarService.BaseUri = address + "calendar/v3/";
                DataAccessApi.BaseAddress = address + "v1.0/";
                ExchangeCalendarService.ServiceUri = new Uri(address + "EWS/Exchange.asmx");
                return Run(rest, output);
            }
        }
        var host = Host.Load(Path.Combine(Path.GetTempPath(), "host-runner", Guid.NewGuid().ToString("N")));
        switch (args)
        {
            case ["plugins"]:
                foreach (var sourceType in host.Registry.SourceTypes.Values)
                    output.WriteLine($"source type: {sourceType.Name} \"{sourceType.DisplayName}\" help: {sourceType.HelpTopic} icon: {sourceType.Icon32Path} description: {sourceType.GetDescription?.Invoke()}"
                        + $" day view: {host.Registry.DayViewLoaders.ContainsKey(sourceType.Name)} activities: {host.Registry.ActivityFetchers.ContainsKey(sourceType.Name)} wizard: {host.Registry.AddTimelineViewModelFactories.ContainsKey(sourceType.Name)}");
                foreach (var timelineType in host.Registry.TimelineTypes.Values)
                    output.WriteLine($"timeline type: {timelineType.Name} \"{timelineType.GetDefaultDisplayName()}\"");
                foreach (var retriever in host.Services.GetServices<IDocumentRetreiver>())
                    output.WriteLine($"document retriever: {retriever.GetType().FullName}");
                return 0;
            case ["dayview", var file, var day]:
                return ForEachTimeline(host, file, output, timeline => host.DayView(timeline, DateOnly.Parse(day)));
            case ["activities", var file, var from, var to]:
                return ForEachTimeline(host, file, output, timeline => host.Activities(timeline, DateOnly.Parse(from), DateOnly.Parse(to)));
            case ["document", var processName, var projectFile]:
                MsProjectStandIn.Start(projectFile);
                foreach (var line in host.Documents(processName))
                    output.WriteLine(line);
                return 0;
            default:
                output.WriteLine(Usage);
                return 2;
        }
    }

    private static int ForEachTimeline(Host host, string file, TextWriter output, Func<Timeline, IEnumerable<string>> lines)
    {
        var entries = JsonSerializer.Deserialize<TimelineEntry[]>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        foreach (var entry in entries)
        {
            output.WriteLine($"{entry.DisplayName} ({entry.SourceType})");
            try
            {
                foreach (var line in lines(host.CreateTimeline(entry)))
                    output.WriteLine("  " + line);
            }
            catch (Exception e)
            {
                output.WriteLine($"  error: {(e is AggregateException { InnerException: { } inner } ? inner : e).Message}");
            }
        }
        return 0;
    }
}
