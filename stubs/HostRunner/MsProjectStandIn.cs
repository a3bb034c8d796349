// Stand-in for MS Project's automation object (this machine has no COM): registered under its ProgID while it "runs".
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;

namespace HostRunner;

public class MsProjectStandIn
{
    public const string ProgId = "MSProject.Application";
    private const int ServerCallRetryLater = unchecked((int)0x8001010A);

    public bool IsBusy { get; set; }
    private Project activeProject;

    /// <summary>
    /// Settable here, unlike MS Project's read-only ActiveProject; it throws retry-later only while
    /// IsBusy is true.
    /// </summary>
    public Project ActiveProject
    {
        get => IsBusy ? throw new COMException("The application is busy.", ServerCallRetryLater) : activeProject;
        set => activeProject = value;
    }

    public static MsProjectStandIn Start(string projectFile)
    {
        var application = new MsProjectStandIn { ActiveProject = new Project(projectFile) };
        lock (MarshalEx.RunningObjects)
            MarshalEx.RunningObjects[ProgId] = application;
        return application;
    }

    public class Project(string fullName)
    {
        public string FullName { get; } = Path.GetFullPath(fullName);
        public string Name => Path.GetFileName(FullName);
    }
}
