using CalraRix.Pdf.Rendering.Helper;

namespace Keen.Tests;

/// <summary>
/// The test program's entry point. <see cref="PdfHelper"/> starts the program it runs in again as
/// <c>--pdf-helper</c>, as Keen does; here that program is this one, so it hands those arguments
/// on to the helper's side as Keen's Program.Main does, and otherwise runs the tests.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 0 && args[0] == "--pdf-helper")
            return HelperHost.Run(args);
        TestApp.InFreshHome();
        if (args.Any(arg => arg == "--server" || arg == "--internal-msbuild-node"))
            return Xunit.MicrosoftTestingPlatform.TestPlatformTestFramework.RunAsync(args, SelfRegisteredExtensions.AddSelfRegisteredExtensions).GetAwaiter().GetResult();
        return Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
    }
}
