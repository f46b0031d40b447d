using System.Reflection;
using CalraRix.Pdf.Rendering.Helper;

namespace CalraRix.Pdf.Rendering.Tests;

/// <summary>
/// The test program's entry point. <see cref="PdfHelper"/> starts the program it runs in again as
/// <c>--pdf-helper</c>, as it does in Keen; here that program is this one, so that start is handed
/// to Keen's own <c>Program.Main</c> (from Keen's build output beside the tests), which runs the
/// helper's side and ends the process with its exit code. Anything else runs the tests.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 0 && args[0] == "--pdf-helper")
        {
            Assembly.Load("Keen").EntryPoint!.Invoke(null, [args]);
            return 1;
        }
        if (args.Any(arg => arg == "--server" || arg == "--internal-msbuild-node"))
            return Xunit.MicrosoftTestingPlatform.TestPlatformTestFramework.RunAsync(args, SelfRegisteredExtensions.AddSelfRegisteredExtensions).GetAwaiter().GetResult();
        return Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
    }
}
