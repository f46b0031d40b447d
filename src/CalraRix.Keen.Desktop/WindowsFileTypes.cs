using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Gets Keen into Windows' "Open with" list for PDF files, without taking over what a double-click
/// opens. Installing and Windows default assignment are deliberately unrelated: an application being
/// installed still has to be chosen, or another PDF viewer would stop opening its files without so
/// much as a message.
///
/// <para>Kept under <c>HKEY_CURRENT_USER</c> only, so no entry is left for other accounts on the
/// computer.</para>
/// </summary>
internal static class WindowsFileTypes
{
    public const string ProgId = "CalraRix.Keen.pdf";
    public const string RegisteredName = "Keen";
    public const string CapabilitiesPath = @"Software\CalraRix\Keen\Capabilities";

    private const string Classes = @"Software\Classes";
    private const string ProgIdPath = @"Software\Classes\" + ProgId;
    private const string OpenWithProgids = @"Software\Classes\.pdf\OpenWithProgids";
    private const string ExplorerOpenWithProgids =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\OpenWithProgids";
    private const string RegisteredApplications = @"Software\RegisteredApplications";

    /// <summary>
    /// Requires the Windows shell; only called after the Windows checks.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = false)]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>
    /// Run after install and after an update, when the executable path may have changed.
    /// </summary>
    public static void Installed()
    {
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            // Null when the process path cannot be found, and then nothing is registered.
            string? exe = Environment.ProcessPath;
            if (exe is null) return;
            Register(Registry.CurrentUser, exe);
            TellExplorer();
        }
        catch (Exception exception)
        {
            // Registration failing must not stop install or update; it is reported on the error
            // stream only.
            Console.Error.WriteLine(
                $"Keen: could not register for PDF files: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Run before files are removed. Only our own keys and values are removed, so nothing another
    /// program put there is taken.
    /// </summary>
    public static void Uninstalling()
    {
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            Unregister(Registry.CurrentUser);
            TellExplorer();
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(
                $"Keen: could not remove its PDF registration: {exception.GetType().Name}: {exception.Message}");
        }
    }

    [SupportedOSPlatform("windows")]
    public static void Register(RegistryKey user, string exe)
    {
        // Quoted so a path with spaces stays one argument; ,0 takes the first icon in the
        // executable.
        string icon = $"\"{exe}\",0";

        using (RegistryKey progId = user.CreateSubKey(ProgIdPath)!)
        {
            progId.SetValue("", "PDF document");

            // %1 is the document, and nothing else is appended after it: a trailing %* would hand
            // the application any other files the shell happened to know about at the time.
            using (RegistryKey icons = progId.CreateSubKey("DefaultIcon")!)
                icons.SetValue("", icon);
            using (RegistryKey application = progId.CreateSubKey("Application")!)
            {
                application.SetValue("ApplicationName", RegisteredName);
                application.SetValue("ApplicationCompany", "CalraRix");
                application.SetValue("ApplicationIcon", icon);
            }
            using (RegistryKey command = progId.CreateSubKey(@"shell\open\command")!)
                command.SetValue("", $"\"{exe}\" \"%1\"");
        }

        // The actual toggle behind "Open with". An empty REG_NONE value is what Windows itself
        // uses for it; without it the ProgId above is registered but never offered.
        using (RegistryKey offers = user.CreateSubKey(OpenWithProgids)!)
            offers.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);

        using (RegistryKey capabilities = user.CreateSubKey(CapabilitiesPath)!)
        {
            capabilities.SetValue("ApplicationName", RegisteredName);
            capabilities.SetValue("ApplicationDescription", "Read, mark, fill in and sign PDF files.");
            using (RegistryKey associations = capabilities.CreateSubKey("FileAssociations")!)
                associations.SetValue(".pdf", ProgId);
        }

        // Points Windows at the Capabilities key, which lists Keen among applications that can
        // handle .pdf.
        using (RegistryKey registered = user.CreateSubKey(RegisteredApplications)!)
            registered.SetValue(RegisteredName, CapabilitiesPath);
    }

    /// <summary>
    /// What <see cref="Register"/> wrote, then the key it writes beneath: <c>Software\CalraRix\Keen</c>
    /// holds only Keen's own copy of the Capabilities location, so it goes too, and with it our own
    /// parent keys when they are left empty.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Unregister(RegistryKey user)
    {
        user.DeleteSubKeyTree(ProgIdPath, throwOnMissingSubKey: false);
        DeleteValue(user, OpenWithProgids, ProgId);
        // Windows may have copied the ProgId to Explorer's per-user list when the user chose Keen
        // there, so it is cleared too.
        DeleteValue(user, ExplorerOpenWithProgids, ProgId);
        DeleteValue(user, RegisteredApplications, RegisteredName);
        user.DeleteSubKeyTree(@"Software\CalraRix\Keen", throwOnMissingSubKey: false);

        // Parents are removed only when empty, so entries from other programs under .pdf stay.
        DeleteIfEmpty(user, OpenWithProgids);
        DeleteIfEmpty(user, @"Software\Classes\.pdf");
        DeleteIfEmpty(user, @"Software\CalraRix");
    }

    [SupportedOSPlatform("windows")]
    private static void DeleteValue(RegistryKey user, string path, string name)
    {
        using RegistryKey? key = user.OpenSubKey(path, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    [SupportedOSPlatform("windows")]
    private static void DeleteIfEmpty(RegistryKey user, string path)
    {
        bool empty;
        using (RegistryKey? key = user.OpenSubKey(path))
            empty = key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
        if (empty) user.DeleteSubKey(path, throwOnMissingSubKey: false);
    }

    private static void TellExplorer() =>
        SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0 /* SHCNF_IDLIST */, 0, 0);
}
