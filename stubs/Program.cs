// Stand-ins, not the real servers: starts the Ollama stand-in where EkushAi looks for Ollama
// (http://localhost:11434) and the account stand-in at http://localhost:5080, until Ctrl+C.
// dotnet run --project stubs [-- model …]   (installed models; gemma3:12b when none)
using Stubs;

await using var ollama = await OllamaStandIn.StartAsync("http://localhost:11434", args);
await using var account = await AccountStandIn.StartAsync("http://localhost:5080");
Console.WriteLine($"Ollama stand-in: {ollama.Url}\nAccount stand-in: {account.Url}\nCtrl+C stops both.");
await Task.WhenAll(ollama.WaitForShutdownAsync(), account.WaitForShutdownAsync());
