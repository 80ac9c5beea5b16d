// Stand-in for the support server: starts the in-memory server on the given --urls.
DestekV2.Server.ServerApp.Create(args).Run();
