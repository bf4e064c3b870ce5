using LorbeZo.Local.Api;

WebApplication app = LocalApi.Build(args);

// Blocks until the host shuts down.
app.Run();

// Marker for in-process hosting (tests, the Native host).
public partial class Program;
