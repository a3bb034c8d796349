/*
 * Runs the host runner's command line in-process and returns its output as lines. Test parallelism
 * is turned off for the assembly.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

// Runs the host runner as a user would, against the stand-in servers serving stubs/data/calendar.json.
public static class Runner
{
    /// <summary>
    /// This climbs five directories from the build output to reach the stubs folder in the
    /// repository.
    /// </summary>
    public static readonly string CalendarData = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/data/calendar.json");

    public static string[] Run(string timelinesJson, params string[] command)
    {
        var timelines = Path.GetTempFileName();
        File.WriteAllText(timelines, timelinesJson);
        var output = new StringWriter();
        // The command name comes first, then the timelines file, then any further arguments such
        // as dates.
        HostRunner.Program.Run(["--data", CalendarData, command[0], timelines, .. command[1..]], output);
        // Trimming first means a trailing newline leaves no empty last line.
        return output.ToString().Trim().Split(Environment.NewLine);
    }
}
