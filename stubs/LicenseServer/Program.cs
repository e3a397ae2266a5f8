// Stand-in for the vendor's licence and update server, which can't be had. It refuses every
// licence request: no device is ever enrolled here, so a runtime-token request is answered with
// device_not_enrolled, and no licence key exists, so an activation is answered with
// license_not_found. It serves the update manifest with the version given on start:
//   dotnet LicenseServer.dll --urls http://127.0.0.1:PORT --manifest-version 1.0.0
var app = WebApplication.CreateBuilder(args).Build();
var manifestVersion = app.Configuration["manifest-version"] ?? "0.0.0";

app.MapPost("/api/runtime-token", () => Results.Json(new
{
    ok = false,
    reason = "device_not_enrolled",
    message = "This device is not enrolled for the license."
}));

app.MapPost("/api/activate", () => Results.Json(new
{
    ok = false,
    reason = "license_not_found",
    message = "License key not found."
}));

app.MapGet("/easyaim/manifest.json", () => Results.Json(new { version = manifestVersion }));

app.Run();
