// Stand-in for the relay server, which can't be had here; see RelayServer.cs.
RelayStandIn.RelayServer.Build(args).Run();
