// Stand-in for the company server: `dotnet run --project stubs/BadgeServer -- --data DIR`.
await BadgeServer.Server.Create(args).RunAsync();
