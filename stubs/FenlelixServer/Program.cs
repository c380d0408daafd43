// Stand-in for the maker's sync server (see README): run with --urls http://127.0.0.1:<port>.
Fenlelix.Server.StubServer.Build(args).Run();
