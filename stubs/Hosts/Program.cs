// Stand-in for the outside HTTP services the platform calls (see the README); 127.0.0.1:5090 unless --urls says otherwise.
StubHosts.HostsApp.Build(args).Run();
