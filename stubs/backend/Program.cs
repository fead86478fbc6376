// Stand-in for the EVVETEC launcher's backend, run on its own:
//   dotnet run --project stubs/backend -- <data folder> [port]
// prints the bootstrap file for `--isolated-ui-test <bootstrap>` and serves until stopped (Ctrl+C).
namespace EVVETEC.Stubs.Backend;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length is < 1 or > 2 || args.Length == 2 && !int.TryParse(args[1], out _))
        {
            Console.Error.WriteLine("Kullanım: EVVETEC.StandInBackend <veri klasörü> [port]");
            return 2;
        }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        await using var backend = await StandInBackend.StartAsync(args[0], stop.Token, args.Length == 2 ? int.Parse(args[1]) : 0);
        Console.WriteLine(backend.BootstrapPath);
        try { await Task.Delay(Timeout.Infinite, stop.Token); }
        catch (OperationCanceledException) { }
        return 0;
    }
}
