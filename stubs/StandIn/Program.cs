// Stand-in for the client's outside servers: the account server, the AI service, the share-link proxy, the update
// server and the dashboard feeds. It is not any of them: one process, one path prefix per server, state kept in memory,
// each reply computed from the request. Captcha and SMS codes are written to the console.
//   dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:5180
using StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = new Store();

app.MapGet("/health", () => "ok");
AccountServer.Map(app.MapGroup("/account").AddEndpointFilter(Signing.Filter), store);
AccountServer.MapMedia(app.MapGroup("/media"), store);
AiServer.Map(app.MapGroup("/ai").AddEndpointFilter(Signing.Filter), store);
ShareProxy.Map(app.MapGroup("/share"), store);
UpdateServer.Map(app.MapGroup("/update"));
FeedsServer.Map(app.MapGroup("/feeds"));

app.Run();
