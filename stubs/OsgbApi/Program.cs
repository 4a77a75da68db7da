// Stand-in for the OSGB web API: only the two endpoints that the client calls. It keeps what it
// gets in received/ and prints it.
var app = WebApplication.Create(args);
Directory.CreateDirectory("received");

app.MapPost("/api/LabSonuc", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (string.IsNullOrEmpty(form["BarkodNo"])) return Results.Text("BarkodNo is empty", statusCode: 400);
    var line = $"{form["BarkodNo"]}\t{form["HizmetAltId"]}\t{form["Sonuc"]}";
    await File.AppendAllTextAsync(Path.Combine("received", "LabSonuc.txt"), line + "\n");
    Console.WriteLine($"LabSonuc {line}");
    return Results.Ok();
});

app.MapPost("/api/UploadPdf", async (HttpRequest request, string barkodNo, string sonuc) =>
{
    var file = (await request.ReadFormAsync()).Files["formFile"];
    if (string.IsNullOrEmpty(barkodNo)) return Results.Text("barkodNo is empty", statusCode: 400);
    if (file is null) return Results.Text("formFile is missing", statusCode: 400);
    await using (var stream = File.Create(Path.Combine("received", barkodNo + ".pdf")))
    {
        await file.CopyToAsync(stream);
    }
    Console.WriteLine($"UploadPdf {barkodNo}\t{file.FileName}\t{file.Length} bytes\t{sonuc}");
    return Results.Ok();
});

app.Run();
