/*
 * A command-line client that sends one lab result or uploads one PDF to an HTTP service, with a
 * daily rolling log file. The first argument is the service's base URL and the second picks the
 * command; the rest are that command's values. A status other than 200 throws, and the
 * unhandled-exception handler writes the error to the log.
 */
using Serilog;

namespace Dravilor.Osgb.Client;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Serilog's daily rolling inserts the date before the extension, so files are named like
        // "20240101.log" in a logs folder in the base directory.
        var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs",".log");
        // Keeps at most 31 log files, each capped at 1 GiB (1024*1024*1024 bytes).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(logPath, rollingInterval: RollingInterval.Day, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", retainedFileCountLimit:31, fileSizeLimitBytes:1024*1024*1024)
            .CreateLogger();
        // With fewer than two arguments the program exits before logging anything.
        if (args.Length < 2) return;
        Log.Information("Arguments: {Arguments}", args);
        // Exceptions raised inside the awaited calls reach this handler wrapped in an
        // AggregateException thrown by Wait().
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Fatal((Exception)e.ExceptionObject, "Command failed");
        var endpoint = args[0];

        // A wrong command name or argument count matches no case, so nothing is sent; for example,
        // "LabSonuc" with four arguments does nothing.
        switch (args[1])
        {
            case "LabSonuc" when args.Length == 5:
            {
                var barkodNo = args[2];
                var hizmetAltId = args[3];
                var sonuc = args[4];
                LabSonuc(endpoint, barkodNo, hizmetAltId, sonuc).Wait();
                break;
            }
            case "UploadPdf" when args.Length >= 4:
            {
                var barkodNo = args[2];
                var filePath = args[3];
                // The result text is optional here and defaults to an empty string.
                var sonuc = args.Length > 4 ? args[4] : "";
                UploadPdf(endpoint, barkodNo, filePath, sonuc).Wait();
                break;
            }
        }
    }
        
    public static async Task LabSonuc(string url, string barkodNo, string hizmetAltId, string sonuc)
    {
        using var httpClient = new HttpClient { BaseAddress = new Uri(url) };
        var values = new Dictionary<string, string>
        {
            { "BarkodNo", barkodNo },
            { "HizmetAltId", hizmetAltId },
            { "Sonuc", sonuc }
        };
        // The leading slash makes this path replace any path already in the base URL.
        var response = await httpClient.PostAsync("/api/LabSonuc", new FormUrlEncodedContent(values));
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            var reponseStr = await response.Content.ReadAsStringAsync();
            throw new Exception($"Barkod:{barkodNo} hizmetAltId:{hizmetAltId} Response:{reponseStr}");
        }
    }

    public static async Task UploadPdf(string url, string barkodNo, string filePath, string sonuc)
    {
        using var httpClient = new HttpClient { BaseAddress = new Uri(url) };
        // A missing file throws here, before any request is sent.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent
        {
            { new StreamContent(stream), "formFile", Path.GetFileName(filePath) }
        };
        // Escaping keeps characters such as & or = in the values from splitting the query string.
        var response = await httpClient.PostAsync($"/api/UploadPdf?barkodNo={Uri.EscapeDataString(barkodNo)}&sonuc={Uri.EscapeDataString(sonuc)}", content);
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            var reponseStr = await response.Content.ReadAsStringAsync();
            throw new Exception($"Barkod:{barkodNo} File:{filePath} Response:{reponseStr}");
        }
    }
}
