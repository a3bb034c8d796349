/*
 * Checks how the host tracks documents open in MS Project through MsProjectStandIn, which is
 * registered in MarshalEx.RunningObjects. It covers the case where the running object is present
 * and the case where it is missing.
 */
using Finkit.ManicTime.Common.Win32.COM;
using HostRunner;
using Xunit;

namespace Plugins.Tests;

public class MsProjectTests
{
    [Fact]
    public void TrackerGetsTheProjectThatMsProjectHasOpen()
    {
        var host = Host.Load(Path.GetTempPath());
        var msProject = MsProjectStandIn.Start("plans/office move.mpp");

        // The process name picks the tracker, and the result combines the file name with its full
        // path; an unrelated process yields "none".
        Assert.Equal([$"office move.mpp {Path.GetFullPath("plans/office move.mpp")}"], host.Documents("MSPROJECT"));
        Assert.Equal(["none"], host.Documents("WINWORD"));

        msProject.ActiveProject = new MsProjectStandIn.Project("plans/budget.mpp");
        msProject.IsBusy = true;
        // While IsBusy is set, the earlier project is still reported rather than the new active
        // one, and the lowercase process name still matches.
        Assert.Equal([$"office move.mpp {Path.GetFullPath("plans/office move.mpp")}"], host.Documents("MsProject"));
    }

    [Fact]
    public void WithoutMsProjectRunningTheTrackerIsToldSo()
    {
        var host = Host.Load(Path.GetTempPath());
        // The registry is locked while the ProgId is removed, so no lookup sees it halfway
        // through.
        lock (MarshalEx.RunningObjects)
            MarshalEx.RunningObjects.Remove(MsProjectStandIn.ProgId);

        // ToList forces the enumeration, which is where the COM failure surfaces.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => host.Documents("MsProject").ToList());
    }
}
