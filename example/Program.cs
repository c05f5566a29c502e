// The host's part: starts the host stand-in with the module, and the licence-server stand-in the
// module's settings point at.
using QUALARA.Licensing.StandIn;
using SocialServers.StandIn;
using Smartstore.Engine;

var builder = WebApplication.CreateBuilder(args);
builder.AddSmartstoreStandIn(typeof(QUALARA.EasyCreator.Configuration.EasyCreatorSettings).Assembly);

var app = builder.Build();
await app.UseSmartstoreStandInAsync();

var licenseServerUrl = app.Configuration["StandIn:LicenseServerUrl"];
if (!string.IsNullOrEmpty(licenseServerUrl))
{
    await LicenseServerStandIn.StartAsync(licenseServerUrl);
}

// The social posting stand-ins: the upload-post API (the module's upload-post base URL points at it) and a webhook
// receiver (a webhook account's URL can point at it).
var uploadPostServerUrl = app.Configuration["StandIn:UploadPostServerUrl"];
if (!string.IsNullOrEmpty(uploadPostServerUrl))
{
    await UploadPostServerStandIn.StartAsync(uploadPostServerUrl);
}
var webhookServerUrl = app.Configuration["StandIn:WebhookServerUrl"];
if (!string.IsNullOrEmpty(webhookServerUrl))
{
    await WebhookServerStandIn.StartAsync(webhookServerUrl);
}

app.Run();

public partial class Program { }
