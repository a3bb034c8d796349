/*
 * Reads the name and full path of the active project from the running COM object registered as
 * MSProject.Application, using late-bound property reads. GetDocumentInfo stores each result under
 * the process id. When the COM call is rejected with the retry-later code, it returns that stored
 * result instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.MsProject;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerApplicationInstance)]
public class MsProjectRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Keyed by process id; a null entry means no project was active.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> _cache = [];

    private const uint ServerCallRetryLater = 2147549450;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "MsProject", StringComparison.CurrentCultureIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        var instanceKey = application.ProcessId.ToString();
        // Only a COMException whose code equals ServerCallRetryLater is caught, whether raw or
        // wrapped by InvokeMember; any other exception propagates.
        try
        {
            var msProject = MarshalEx.GetActiveObject("MSProject.Application");
            var project = Invoke(msProject, "ActiveProject");
            var document = project == null ? null : new DocumentInfo
            {
                Name = (string)Invoke(project, "Name"),
                Path = (string)Invoke(project, "FullName")
            };
            _cache[instanceKey] = document;
            return document;
        }
        catch (Exception e) when (((e as TargetInvocationException)?.InnerException ?? e) is COMException comException
                                  && unchecked((uint)comException.ErrorCode) == ServerCallRetryLater)
        {
            // Falls back to the last result for this process, or null if none was stored yet.
            return _cache.GetValueOrDefault(instanceKey);
        }
    }

    private static object Invoke(object target, string propertyName)
    {
        // Errors thrown inside the property getter arrive wrapped in TargetInvocationException,
        // which the caller's filter unwraps.
        return target.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, target, null);
    }
}
