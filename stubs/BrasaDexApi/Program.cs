// Stand-in für das BrasaDex-REST-API (https://api.brasadex.com/v1/getLabel), das hier nicht erreichbar ist.
// Start: dotnet BrasaDexApi.dll <port> <api-key>   (hört nur auf 127.0.0.1)
// POST /v1/getLabel: falscher x-api-key -> 401; custAddrZip oder custAddrCountry fehlt -> 422;
// sonst 200 mit einem selbst geschriebenen einseitigen PDF-Label (Helvetica) aus den Anfragedaten.
// Alles andere -> 404.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("Aufruf: BrasaDexApi <port> <api-key>");
    return 2;
}
string apiKey = args[1];

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"BrasaDex-Stand-in hört auf http://127.0.0.1:{port}/v1/getLabel");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    try
    {
        Handle(context.Request, context.Response, apiKey);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine("Fehler: " + ex.Message);
    }
    finally
    {
        context.Response.Close();
    }
}

static void Handle(HttpListenerRequest request, HttpListenerResponse response, string apiKey)
{
    if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/v1/getLabel")
    {
        Answer(response, 404, "Not Found");
        return;
    }
    if (request.Headers["x-api-key"] != apiKey)
    {
        Answer(response, 401, "Unauthorized");
        return;
    }

    LabelRequest? label;
    try
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        label = JsonSerializer.Deserialize<LabelRequest>(reader.ReadToEnd());
    }
    catch (JsonException)
    {
        label = null;
    }
    if (label == null || string.IsNullOrEmpty(label.custAddrZip) || string.IsNullOrEmpty(label.custAddrCountry))
    {
        Answer(response, 422, "Missing Required Information");
        return;
    }

    var lines = new List<string>
    {
        "BrasaDex Versandlabel",
        "Name: " + label.custName,
        "Anrede: " + label.custGender,
        "PLZ: " + label.custAddrZip,
        "Land: " + label.custAddrCountry,
        "B2B: " + (label.custB2B ? "ja" : "nein"),
        "Artikel:"
    };
    lines.AddRange((label.products ?? []).Select(p => "  " + p));

    byte[] pdf = LabelPdf(lines);
    response.StatusCode = 200;
    response.ContentType = "application/pdf";
    response.OutputStream.Write(pdf);
    Console.WriteLine($"Label für {label.custAddrZip} {label.custAddrCountry} ({label.custName}) geliefert");
}

static void Answer(HttpListenerResponse response, int status, string text)
{
    response.StatusCode = status;
    response.ContentType = "application/json";
    response.OutputStream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { message = text })));
    Console.WriteLine($"Antwort {status} {text}");
}

// Ein einseitiges PDF (100 x 150 mm) mit je einer Textzeile in Helvetica (Standardschrift, keine Schriftdatei nötig)
static byte[] LabelPdf(List<string> lines)
{
    var content = new StringBuilder("BT /F1 11 Tf 20 400 Td 14 TL\n");
    foreach (string line in lines)
    {
        string escaped = line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        content.Append('(').Append(escaped).Append(") Tj T*\n");
    }
    content.Append("ET\n");
    byte[] stream = Encoding.Latin1.GetBytes(content.ToString());

    string[] objects =
    [
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 283 425] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        $"<< /Length {stream.Length} >>\nstream\n"
    ];

    using var pdf = new MemoryStream();
    void Write(string text) => pdf.Write(Encoding.Latin1.GetBytes(text));
    var offsets = new List<long>();

    Write("%PDF-1.4\n");
    for (int i = 0; i < objects.Length; i++)
    {
        offsets.Add(pdf.Position);
        Write($"{i + 1} 0 obj\n{objects[i]}");
        if (i == objects.Length - 1)
        {
            pdf.Write(stream);
            Write("endstream");
        }
        Write("\nendobj\n");
    }
    long xref = pdf.Position;
    Write($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
    foreach (long offset in offsets)
    {
        Write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
    }
    Write($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    return pdf.ToArray();
}

record LabelRequest(string? custGender, string? custAddrZip, string? custAddrCountry, bool custB2B, string? custName, string[]? products);
