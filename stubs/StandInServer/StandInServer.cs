// Stand-in for Microsoft Graph, the Google Calendar API and Exchange Web Services: one small https server on this
// machine that serves a calendar data file, only for the requests the plug-ins send. It filters by the asked range
// and checks the bearer token (Graph, Google) or the basic-auth user (EWS) that the data file names.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandInServer;

public record CalendarData(string AccessToken, string EwsUser, string EwsPassword, string TimeZone, Dictionary<string, string> Colors, CalendarInfo[] Calendars);

public record CalendarInfo(string Id, string Name, string HexColor, string ColorId, bool IsDefault, EventInfo[] Events);

// Timed events are given in UTC; an all-day event's start and end are dates, its end the day after its last day.
public record EventInfo(string Id, string Subject, string Location, string Description, DateTime Start, DateTime End, bool IsAllDay, string[] Categories);

public static class Server
{
    private const int PageSize = 2;
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    /// <summary>The file that clients trust (SSL_CERT_FILE): the server writes its certificate there when it starts.</summary>
    public static string CertificateFile { get; } = "/tmp/standin-server-cert.pem";

    /// <summary>Starts the server on a free loopback port; returns it and its base address.</summary>
    public static (WebApplication App, string BaseAddress) Start(string dataFile)
    {
        var data = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var certificate = Certificate.Value;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        var app = builder.Build();

        // A failed token check gives an empty 401 here, where real Graph sends a JSON error body.
        var graph = app.MapGroup("/v1.0/me").AddEndpointFilter((c, next) => Bearer(c.HttpContext, data) ? next(c) : ValueTask.FromResult<object>(Results.Unauthorized()));
        graph.MapGet("/calendars", () => new { value = data.Calendars.Select(c => new { id = c.Id, name = c.Name, hexColor = c.HexColor, isDefaultCalendar = c.IsDefault }) });
        graph.MapGet("/mailboxSettings", () => new { timeZone = data.TimeZone });
        // Times always come back in UTC here, because the stub ignores the Prefer:
        // outlook.timezone header that real Graph honours.
        graph.MapGet("/calendars/{id}/calendarView", (HttpRequest request, string id, DateTime startDateTime, DateTime endDateTime, int? skip) =>
        {
            var events = InRange(data, id, startDateTime, endDateTime).Skip(skip ?? 0).Take(PageSize + 1).ToArray();
            return new Dictionary<string, object>
            {
                ["value"] = events.Take(PageSize).Select(e => new
                {
                    id = e.Id, subject = e.Subject, location = new { displayName = e.Location }, categories = e.Categories, isAllDay = e.IsAllDay,
                    start = new { dateTime = e.Start.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" },
                    end = new { dateTime = e.End.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" }
                }),
                ["@odata.nextLink"] = events.Length > PageSize
                    ? $"https://{request.Host}{request.Path}?startDateTime={Uri.EscapeDataString(request.Query["startDateTime"])}&endDateTime={Uri.EscapeDataString(request.Query["endDateTime"])}&skip={(skip ?? 0) + PageSize}"
                    : null
            };
        });

        var google = app.MapGroup("/calendar/v3").AddEndpointFilter((c, next) => Bearer(c.HttpContext, data) ? next(c) : ValueTask.FromResult<object>(Results.Unauthorized()));
        google.MapGet("/users/me/calendarList", () => new { items = data.Calendars.Select(c => new { id = c.Id, summary = c.Name, colorId = c.ColorId, backgroundColor = c.HexColor }) });
        google.MapGet("/colors", () => new { calendar = data.Colors.ToDictionary(c => c.Key, c => new { background = c.Value, foreground = "#000000" }) });
        // Here timeMin and timeMax are required, so a missing one gives 400, while Google treats
        // them as optional. The page token is a plain offset, not Google's opaque string. An
        // unknown calendar id fails with a server error, not Google's 404.
        google.MapGet("/calendars/{id}/events", (string id, DateTimeOffset timeMin, DateTimeOffset timeMax, int? pageToken) =>
        {
            var events = InRange(data, id, timeMin.UtcDateTime, timeMax.UtcDateTime).Skip(pageToken ?? 0).Take(PageSize + 1).ToArray();
            return new
            {
                summary = data.Calendars.First(c => c.Id == id).Name,
                items = events.Take(PageSize).Select(e => new
                {
                    id = e.Id, summary = e.Subject, location = e.Location, description = e.Description,
                    start = e.IsAllDay ? (object)new { date = e.Start.ToString("yyyy-MM-dd") } : new { dateTime = e.Start.ToString("yyyy-MM-ddTHH:mm:ssZ") },
                    end = e.IsAllDay ? (object)new { date = e.End.ToString("yyyy-MM-dd") } : new { dateTime = e.End.ToString("yyyy-MM-ddTHH:mm:ssZ") }
                }),
                nextPageToken = events.Length > PageSize ? ((pageToken ?? 0) + PageSize).ToString() : null
            };
        });

        // Only Basic authentication is accepted, and the request is read only for its CalendarView
        // dates. The folder it names, MaxEntriesReturned and the requested properties are ignored,
        // and the default calendar is always answered.
        app.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            if (context.Request.Headers.Authorization.ToString() != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data.EwsUser}:{data.EwsPassword}")))
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }
            var requestXml = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            // A request without exactly one CalendarView fails with a server error, not an EWS
            // SOAP fault.
            var view = requestXml.Descendants(M + "CalendarView").Single();
            var calendar = data.Calendars.First(c => c.IsDefault);
            var items = InRange(data, calendar.Id, ((DateTimeOffset)view.Attribute("StartDate")).UtcDateTime, ((DateTimeOffset)view.Attribute("EndDate")).UtcDateTime)
                .Select(e => new XElement(T + "CalendarItem",
                    new XElement(T + "ItemId", new XAttribute("Id", e.Id)),
                    new XElement(T + "Subject", e.Subject),
                    new XElement(T + "Categories", (e.Categories ?? []).Select(c => new XElement(T + "String", c))),
                    new XElement(T + "Start", e.IsAllDay ? LocalMidnight(e.Start) : e.Start),
                    new XElement(T + "End", e.IsAllDay ? LocalMidnight(e.End) : e.End),
                    new XElement(T + "IsAllDayEvent", e.IsAllDay),
                    new XElement(T + "Location", e.Location)));
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(M + "FindItemResponse", new XElement(M + "ResponseMessages",
                    new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                        new XElement(M + "ResponseCode", "NoError"),
                        new XElement(M + "RootFolder", new XElement(T + "Items", items)))))));
            return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });

        app.Start();
        return (app, app.Urls.Single().Replace("127.0.0.1", "localhost") + "/");
    }

    // EWS gives an all-day event's dates as the instants of their midnight where the mailbox is (here: this machine).
    private static DateTime LocalMidnight(DateTime date) => DateTime.SpecifyKind(date, DateTimeKind.Local).ToUniversalTime();

    private static bool Bearer(HttpContext context, CalendarData data) =>
        context.Request.Headers.Authorization.ToString() == "Bearer " + data.AccessToken;

    private static IEnumerable<EventInfo> InRange(CalendarData data, string calendarId, DateTime start, DateTime end) =>
        data.Calendars.Single(c => c.Id == calendarId).Events.Where(e => e.Start < end && e.End > start).OrderBy(e => e.Start);

    // One certificate a process: clients read the trusted file once.
    private static readonly Lazy<X509Certificate2> Certificate = new(() =>
    {
        var certificate = CreateCertificate();
        File.WriteAllText(CertificateFile, certificate.ExportCertificatePem());
        return certificate;
    });

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }
}
