// Runs the cloud stand-in (see CloudStandInServer.cs) as a program:
//   dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:54321
using CloudStandIn;

var builder = WebApplication.CreateSlimBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:54321");
var app = builder.Build();
CloudStandInServer.Map(app, new CloudState());
app.Run();
