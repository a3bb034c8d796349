using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.MsProject;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerApplicationInstance)]
public class MsProjectRetriever : DocumentRetreiverBase
{
    private readonly Dictionary<string, DocumentInfo> _cache = [];

    private const uint UnknownError = 2147549450;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "MsProject", StringComparison.CurrentCultureIgnoreCase);
    }
}
