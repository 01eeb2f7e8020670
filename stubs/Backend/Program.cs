// Stand-in for the EvvaNex backend: starts the in-memory API server (see StandInBackend).
// evvanex-backend [--urls http://127.0.0.1:5080] [--accounts accounts.json]
//                 [--access-ttl 3600] [--refresh-ttl 2592000] [--lease-ttl 600]
//                 [--update-releases updates.json] [--update-cert update-host.crt]
await Evvanex.Backend.StandInBackend.Create(args).RunAsync();
