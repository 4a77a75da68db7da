/*
 * Each test runs the client assembly's entry point in-process against a throwaway HttpListener on
 * a loopback port, then checks what reached it. The checks cover the form body for LabSonuc, the
 * multipart file plus query-string fields for UploadPdf, an exception carrying the response body
 * on a non-200 status, no requests on bad arguments, and a line in the day's log. Run always
 * passes the endpoint as the first argument, ahead of the test's own.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace Dravilor.Osgb.Client.Tests;

public class ProgramTests
{
    private static readonly MethodInfo Main = Assembly.Load("Dravilor.Osgb.Client").EntryPoint!;

    // Runs the program's Main against a listener on 127.0.0.1 that answers each request with the
    // given status and the body "reason"; returns what the listener received.
    private static List<(HttpListenerRequest Request, string Body)> Run(HttpStatusCode status, params string[] args)
    {
        // Binding to port 0 lets the OS pick a free port; the TcpListener is stopped at once so
        // HttpListener can take that port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var endpoint = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
        tcp.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(endpoint);
        listener.Start();
        var received = new List<(HttpListenerRequest, string)>();
        // The loop records each request with its fully read body before setting the status and
        // replying.
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                received.Add((context.Request, new StreamReader(context.Request.InputStream).ReadToEnd()));
                context.Response.StatusCode = (int)status;
                context.Response.Close("reason"u8.ToArray(), false);
            }
        });
        try
        {
            // Main takes a single string[] parameter, so the argument array is wrapped in another
            // array for Invoke.
            Main.Invoke(null, [new[] { endpoint }.Concat(args).ToArray()]);
        }
        catch (TargetInvocationException error)
        {
            // Reflection wraps whatever Main throws in TargetInvocationException; rethrowing the
            // innermost exception lets tests assert on its own type and message.
            throw error.GetBaseException();
        }
        return received;
    }

    [Fact]
    public void LabSonucPostsTheForm()
    {
        var (request, body) = Assert.Single(Run(HttpStatusCode.OK, "LabSonuc", "B1", "7", "pozitif"));
        Assert.Equal("POST", request.HttpMethod);
        Assert.Equal("/api/LabSonuc", request.RawUrl);
        Assert.Equal("BarkodNo=B1&HizmetAltId=7&Sonuc=pozitif", body);
    }

    [Fact]
    public void UploadPdfPostsTheFile()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "%PDF-1.4 test");
        // Space, &, # and + in these values check that barkodNo and sonuc are URL-encoded, since
        // the listener decodes them back to match.
        var (request, body) = Assert.Single(Run(HttpStatusCode.OK, "UploadPdf", "B 2&#+", path, "2+ A&B #3"));
        Assert.Equal("/api/UploadPdf", request.Url!.AbsolutePath);
        Assert.Equal("B 2&#+", request.QueryString["barkodNo"]);
        Assert.Equal("2+ A&B #3", request.QueryString["sonuc"]);
        Assert.Contains("name=formFile", body);
        Assert.Contains("%PDF-1.4 test", body);
        (request, _) = Assert.Single(Run(HttpStatusCode.OK, "UploadPdf", "B2", path));
        Assert.Equal("/api/UploadPdf?barkodNo=B2&sonuc=", request.RawUrl);
    }

    [Fact]
    public void AnswerOtherThan200Raises()
    {
        // 201 is a success code too, so this shows the client accepts exactly 200; the message
        // ends with the listener's body "reason".
        var error = Assert.Throws<Exception>(() => Run(HttpStatusCode.Created, "LabSonuc", "B1", "7", "pozitif"));
        Assert.Equal("Barkod:B1 hizmetAltId:7 Response:reason", error.Message);
        var path = Path.GetTempFileName();
        error = Assert.Throws<Exception>(() => Run(HttpStatusCode.InternalServerError, "UploadPdf", "B2", path));
        Assert.Equal($"Barkod:B2 File:{path} Response:reason", error.Message);
    }

    [Theory]
    [InlineData]
    [InlineData("Unknown", "B1")]
    [InlineData("LabSonuc", "B1", "7")]
    public void UnknownCommandOrWrongCountSendsNothing(params string[] args)
    {
        // The cases are no arguments, an unknown command, and LabSonuc with one argument too few.
        Assert.Empty(Run(HttpStatusCode.OK, args));
    }

    [Fact]
    public void RunIsLogged()
    {
        var barkodNo = Guid.NewGuid().ToString();
        Run(HttpStatusCode.OK, "LabSonuc", barkodNo, "7", "pozitif");
        // The log is named for today's local date; FileShare.ReadWrite lets it be read while the
        // program may still hold it open.
        var log = Path.Combine(AppContext.BaseDirectory, "logs", $"{DateTime.Now:yyyyMMdd}.log");
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains(barkodNo, reader.ReadToEnd());
    }
}
