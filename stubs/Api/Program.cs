// Stand-in for the TalbeZa web API (not in this repository): a small ASP.NET Core server with
// in-memory data. Start: dotnet run -c Release --project stubs/Api (listens on http://localhost:5080).
TalbeZa.Api.ApiServer.Build(args).Run();
