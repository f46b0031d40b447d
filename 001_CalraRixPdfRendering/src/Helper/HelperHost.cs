namespace CalraRix.Pdf.Rendering.Helper;

/// <summary>The helper child's side: reads requests from stdin and answers them on stdout.</summary>
public static class HelperHost
{
    public static int Run(string[] args) => throw new NotImplementedException();
}
