// Stand-in for the relay network's control plane: a plain in-memory gRPC server, not the real master.
// Start: dotnet run --project stubs/ControlPlaneStandIn -- --urls http://127.0.0.1:PORT --admin-token TOKEN [--state start.json]
ControlPlaneStandIn.StandIn.Build(args).Run();
