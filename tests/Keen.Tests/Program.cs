using CalraRix.Pdf.Rendering.Helper;

namespace Keen.Tests;

/// <summary>
/// The test program's entry point. <see cref="PdfHelper"/> starts the program it runs in again as
/// <c>--pdf-helper</c>, as Keen does; here that program is this one, so it hands those arguments
/// on to Keen's own Program.Main, and otherwise runs the tests.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        // Keen's own Main runs the helper's side and ends the process with its exit code.
        if (args.Length != 0 && args[0] == "--pdf-helper")
        {
            CalraRix.Keen.Desktop.Program.Main(args);
            return 1;
        }
        TestApp.InFreshHome();
        if (args.Any(arg => arg == "--server" || arg == "--internal-msbuild-node"))
            return Xunit.MicrosoftTestingPlatform.TestPlatformTestFramework.RunAsync(args, SelfRegisteredExtensions.AddSelfRegisteredExtensions).GetAwaiter().GetResult();
        return Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
    }
}
