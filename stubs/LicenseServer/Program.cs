// Stand-in for the LorbeZo licence server: see LicenseServerStandIn.cs.
using LorbeZo.Stubs.LicenseServer;

LicenseServerStandIn.Build(args, 5099).Run();
