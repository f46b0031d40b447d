using System;
using System.Text.RegularExpressions;

namespace CalraRix.Keen.Desktop;

// Paths and user names go into the logs, so they are removed here rather than every call site
// remembering to remove them.
internal static partial class LogPrivacy
{
    private static readonly string? UserProfileDir = SafeUserProfileDir();
    private static readonly string? UserName = SafeUserName();

    private static string? SafeUserProfileDir()
    {
        try
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Values under four characters are dropped, because replacing so short a string would
            // blank out ordinary words.
            return string.IsNullOrWhiteSpace(dir) || dir.Length < 4 ? null : dir;
        }
        catch
        {
            return null;
        }
    }

    private static string? SafeUserName()
    {
        try
        {
            var name = Environment.UserName;
            return string.IsNullOrWhiteSpace(name) || name.Length < 4 ? null : name;
        }
        catch
        {
            return null;
        }
    }

    // A Windows path or UNC share. The characters that cannot appear in a path keep it inside one line.
    [GeneratedRegex("(?:[A-Za-z]:\\\\|\\\\\\\\)[^\"'<>|*?\\r\\n]*")]
    private static partial Regex WindowsPathRegex();

    // A file address or a remote share, with whatever path follows its host.
    [GeneratedRegex(@"\b(?:file:/|(?:smb|sftp|ftps?|nfs|afp|davs?|webdavs?|cifs)://)[^\s'""<>|]*", RegexOptions.IgnoreCase)]
    private static partial Regex FileAddressRegex();

    // A path under the home folder, at the start of a line or after a space, quote, bracket, = or ,.
    [GeneratedRegex("(?<=^|[\\s'\"(\\[=,])~/[^\\s'\"<>|*?]*", RegexOptions.Multiline)]
    private static partial Regex HomePathRegex();

    // A path inside quotation marks, so one with a space in it is taken whole rather than at the first space.
    [GeneratedRegex("(?<=(['\"]))/[^'\"\\r\\n/][^'\"\\r\\n]*(?=\\1)")]
    private static partial Regex QuotedUnixPathRegex();

    /// <summary>
    /// A path at the start of a line or after a space, bracket, = or ,; a second slash straight
    /// after the first is not taken.
    /// </summary>
    [GeneratedRegex("(?<=^|[\\s(\\[=,])/[^\\s'\"<>|*?/][^\\s'\"<>|*?]*", RegexOptions.Multiline)]
    private static partial Regex UnixPathRegex();

    // A file name ending in .pdf that the rules above left exposed.
    [GeneratedRegex(@"[\w\-.]+\.pdf(?!\w|\.\w)", RegexOptions.IgnoreCase)]
    private static partial Regex PdfFileNameRegex();

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // Windows paths and file addresses go before the Unix rules, so the slashes inside them
        // are not matched a second time.
        var result = WindowsPathRegex().Replace(text, "<path>");
        result = FileAddressRegex().Replace(result, "<path>");
        result = HomePathRegex().Replace(result, "<path>");
        // Quoted paths come before the unquoted rule, which would stop at the first space.
        result = QuotedUnixPathRegex().Replace(result, "<path>");
        result = UnixPathRegex().Replace(result, "<path>");
        // Catches the profile folder where no pattern saw a path, such as one joined to other
        // text.
        if (UserProfileDir != null)
            result = result.Replace(UserProfileDir, "<path>", StringComparison.OrdinalIgnoreCase);
        // File names run after the path rules, so only those left outside a path are replaced.
        result = PdfFileNameRegex().Replace(result, "\u003Cfile>");
        if (UserName != null)
            result = Regex.Replace(result, @"\b" + Regex.Escape(UserName) + @"\b", "<user>", RegexOptions.IgnoreCase);
        return result;
    }
}
