// Stand-in for the TaltaVel server, written for this project: see ServerApp.
TaltaVel.Server.ServerApp.Build(args).Run();
