// The host's part: starts the host stand-in with the module, and the licence-server stand-in the
// module's settings point at.
using QUALARA.Licensing.StandIn;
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

app.Run();

public partial class Program { }
