using ObneTec.Client.Services;

namespace ObneTecClient.Tests;

/// <summary>
/// The test assembly started as a program stands where the client's exe stands for the white-background worker:
/// with the worker's flag it runs the client's worker entry, as App does; otherwise it runs the client's parent side
/// on the images given (args: output folder, images), with itself as the worker, and prints what reaches the callbacks.
/// </summary>
internal static class WorkerProgram
{
    private static void Main(string[] args)
    {
        if (WhiteBackgroundWorker.TryRunWorker(args)) return;
        try
        {
            var files = WhiteBackgroundWorker.RunAsync(args[1..], args[0], new NativeWhiteBackgroundOptions(),
                line => Console.WriteLine("log " + line), p => Console.WriteLine("progress " + p), default).GetAwaiter().GetResult();
            Console.WriteLine("files " + string.Join("|", files));
        }
        catch (InvalidOperationException e)
        {
            Console.WriteLine("error " + e.Message);
        }
    }
}
