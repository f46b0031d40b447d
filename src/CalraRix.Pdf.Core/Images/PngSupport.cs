namespace CalraRix.Pdf.Core.Images;

/// <summary>PNG pictures. The decode is PngImage's &#8212; the same one embedding embeds
/// with, so the size asked about is the size that would be, and a picture says back up
/// front whether it can be put in.</summary>
public static class PngSupport
{
    /// <summary>Whether a PNG file can be placed, and if not the reason &#8212; a file that
    /// is not a PNG at all, one that runs out, or carrying a layout Keen does not decode.</summary>
    public static bool CanEmbed(byte[] png, out string? reason)
    {
        // Any failure of the decode counts as a reason not to place the picture, and its message
        // is the reason given.
        try
        {
            PngImage.Decode(png);
            reason = null;
            return true;
        }
        catch (Exception exception)
        {
            reason = exception.Message;
            return false;
        }
    }

    /// <summary>A PNG picture's size in pixels; zero by zero where the picture will not
    /// decode.</summary>
    public static (int Width, int Height) SizeOf(byte[] png)
    {
        // Runs the full decode, so the size reported is only that of a picture that would embed.
        try
        {
            var image = PngImage.Decode(png);
            return (image.Width, image.Height);
        }
        catch
        {
            // Zero by zero stands for every kind of failure; CanEmbed gives the reason.
            return (0, 0);
        }
    }
}
