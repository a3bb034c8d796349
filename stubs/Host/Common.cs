// Stand-in for the host program's SDK (common services and helpers): only what the plug-ins call.
using System.Runtime.InteropServices;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext(string spec, string contentDir)
    {
        public string Spec { get; } = spec;
        public string ContentDir { get; } = contentDir;
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = nameof(HelpAddExchangeTimeline);
        public const string HelpAddGoogleTimeline = nameof(HelpAddGoogleTimeline);
        public const string HelpAddOutlookTimeline = nameof(HelpAddOutlookTimeline);
        public const string AuthenticationIssues = nameof(AuthenticationIssues);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    // The host's translation files are not part of the project: a key stands for its text.
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    // Stand-in for the host's protection of stored passwords: the stored text is the password.
    public class IPE
    {
        public string Decrypt(string protectedText) => protectedText;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        // This machine has no COM: stand-in applications register here under their ProgID.
        public static Dictionary<string, object> RunningObjects { get; } = [];

        public static object GetActiveObject(string progId)
        {
            lock (RunningObjects)
                if (RunningObjects.TryGetValue(progId, out var running))
                    return running;
            throw new COMException($"Operation unavailable (0x800401E3 (MK_E_UNAVAILABLE)): {progId}", unchecked((int)0x800401E3));
        }
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        public Dictionary<string, Timeline> SavedTimelines { get; } = [];

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (SavedTimelines)
            {
                timeline.Timestamp = DateTime.UtcNow.Ticks;
                SavedTimelines[timeline.TimelineKey ?? timeline.DisplayName] = timeline;
            }
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class RandomColorGenerator
    {
        // A colour picked from the name, so that a name keeps its colour.
        public static int GetRandomColor(string name)
        {
            var random = new Random(name.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return Helpers.ColorHelper.RgbValuesToColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine(exception);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Logging.ApplicationLog.WriteError(e);
            }
        });
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => red << 16 | green << 8 | blue;

        public static int ToRgb(string hexColor) => ToArgb(hexColor) & 0xFFFFFF;

        public static int ToArgb(this string hexColor)
        {
            var value = Convert.ToInt32(hexColor.TrimStart('#'), 16);
            return hexColor.TrimStart('#').Length > 6 ? value : unchecked((int)0xFF000000) | value;
        }
    }

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset value) => value.ToString("o");
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public readonly struct DayStartShift(int dayStartHour)
    {
        public int DayStartHour { get; } = dayStartHour;

        public static implicit operator TimeSpan(DayStartShift shift) => TimeSpan.FromHours(shift.DayStartHour);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettings
    {
        public int DayStartHour { get; set; }

        public GlobalAppSettings GetSnapshot(object user = null, bool reload = false) => this;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    // Dates as int are day numbers; a day runs from its midnight plus the day start shift.
    public static class DayStartShiftHelper
    {
        public static DayStartShift GetDayStartShift(this AppSettings.GlobalAppSettings settings) => new(settings.DayStartHour);

        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) => DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => AsStartDateTime(date + 1, dayStartShift);

        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }

    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.Windows
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int date, TimeSpan dayStartShift) => DayStartShifting.DayStartShiftHelper.AsStartDateTime(date, dayStartShift);

        public static DateTime AsEndDateTime(int date, TimeSpan dayStartShift) => DayStartShifting.DayStartShiftHelper.AsEndDateTime(date, dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            GetPluginTooltipDescription(displayName, description);
    }
}
