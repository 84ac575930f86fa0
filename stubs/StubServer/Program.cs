// A stand-in for the game's file server, the patch server, the launcher's update folder and the account server
// (see StandInServer). `dotnet run --project stubs/StubServer [-- folder] [--urls URL]`.
using StubServer;

// A first argument that isn't an option is the folder to serve; the sample tree otherwise.
bool hasFolder = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal);
string folder = hasFolder ? args[0] : Path.Combine(AppContext.BaseDirectory, "www");
StandInServer.Build(folder, hasFolder ? args[1..] : args).Run();
