// Stand-in for ProSim, the cockpit software, which can't be had here. Listens on 127.0.0.1:8080
// (set another port with --Port=N) and prints each command it applies.
await ProSimStandIn.Build(args, new ProSimStandIn()).RunAsync();
