using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace GalmeLin.APP.Services;

/// <summary>
/// Sends crash reports to the backend (POST crashes/report, read back by the admin crash view).
/// Fire-and-forget: never blocks and never throws.
/// </summary>
public static class CrashReporter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static int _installed;

    public static string AppVersion { get; set; } = "0.0.0";

    public static Func<string?> TokenProvider { get; set; } = () => null;

    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                Send(ex, "AppDomain");
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) => Send(e.Exception, "UnobservedTask");
    }

    public static void Send(Exception ex, string context)
    {
        try
        {
            var frame = new StackTrace(ex, true).GetFrames().FirstOrDefault(f => f.GetFileName() != null);
            var report = new
            {
                Version = AppVersion,
                OsVersion = Environment.OSVersion.VersionString,
                OsDescription = RuntimeInformation.OSDescription,
                Environment.MachineName,
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                ExceptionType = ex.GetType().FullName,
                ExceptionMessage = ex.Message,
                StackTrace = ex.ToString(),
                SourceFile = frame?.GetFileName(),
                SourceLine = frame?.GetFileLineNumber(),
                AdditionalInfo = context
            };
            string? token = TokenProvider();

            _ = Task.Run(async () =>
            {
                try
                {
                    var baseUrl = await ServerEndpointProvider.ResolveAsync();
                    if (string.IsNullOrWhiteSpace(baseUrl))
                    {
                        return;
                    }

                    using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "crashes/report")
                    {
                        Content = JsonContent.Create(report)
                    };
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }

                    using var response = await Http.SendAsync(request);
                    AppLogger.Info($"Crash report sent ({context}): HTTP {(int)response.StatusCode}", "CRASH");
                }
                catch (Exception sendError)
                {
                    AppLogger.Warning($"Crash report not sent: {sendError.Message}", "CRASH");
                }
            });
        }
        catch
        {
        }
    }
}
