// Stand-in for the web-extensions server's upload script (xml-uploader.php), which can't be had
// here. It answers POST on any path: it takes the one file of the multipart form, and when the
// uppercase hex MD5 of its bytes equals the md5 query value, it saves the file under its own name
// into the --folder folder and answers exactly "1"; otherwise it answers "0" and saves nothing.
// Start: XmlUploader --urls http://127.0.0.1:8080 --folder <folder>
using System.Security.Cryptography;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
WebApplication app = builder.Build();
string sFolder = app.Configuration["folder"] ?? "uploads";
Directory.CreateDirectory(sFolder);

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    string sResult = "0";
    string sFilename = "(no file)";
    string sMD5 = request.Query["md5"];
    IFormFileCollection files = request.HasFormContentType ? (await request.ReadFormAsync()).Files : null;
    if (files != null && files.Count == 1)
    {
        sFilename = Path.GetFileName(files[0].FileName);
        using MemoryStream stream = new MemoryStream();
        await files[0].CopyToAsync(stream);
        byte[] bytes = stream.ToArray();
        if (Convert.ToHexString(MD5.HashData(bytes)) == sMD5)
        {
            File.WriteAllBytes(Path.Combine(sFolder, sFilename), bytes);
            sResult = "1";
        }
    }
    Console.WriteLine("POST " + request.Path + " " + sFilename + " md5=" + sMD5 + " -> " + sResult);
    return Results.Text(sResult);
});

app.Run();
