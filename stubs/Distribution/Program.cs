// Stand-in for the distribution server, for the web installer's tests: answers
// GET /win/{arch}/stable/standalone with the installer file it is given (--installer PATH) and
// its SHA-512 in the Digest header. Start it with --urls and a Kestrel certificate (see stubs/start).
using System.Security.Cryptography;

var app = WebApplication.Create(args);

app.MapGet("/win/{arch}/stable/standalone", (HttpContext context) =>
{
    var installer = File.ReadAllBytes(app.Configuration["installer"]!);
    context.Response.Headers["Digest"] = "id-sha-512=" + Convert.ToHexString(SHA512.HashData(installer));
    return Results.Bytes(installer, "application/octet-stream");
});

app.Run();
