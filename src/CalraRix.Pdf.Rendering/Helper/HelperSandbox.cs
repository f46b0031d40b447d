namespace CalraRix.Pdf.Rendering.Helper;

using System.Runtime.InteropServices;

/// <summary>
/// The two containments the helper puts around itself on Linux: a
/// <see href="https://docs.kernel.org/userspace-api/landlock.html">Landlock</see>
/// ruleset that leaves nothing of the filesystem but reading what the runtime needs,
/// and a seccomp filter that refuses, with <c>EPERM</c>, the system calls drawing has
/// no use for. On Windows the host starts the helper inside a Job Object, and this
/// only reports whether it is.
/// </summary>
internal static class HelperSandbox
{
    /// <summary>
    /// Marker arguments read from the command line: the first is appended on restart so the new run
    /// skips restarting again, and the second turns the restart off.
    /// </summary>
    internal const string Restarted = "--restarted", NoRestart = "--no-restart";

    /// <summary>Whether this process was started by a restart, and so inherits the Landlock ruleset.</summary>
    static bool _restarted;

    /// <summary>
    /// Whether the process is contained: on Windows, whether it runs inside a Job
    /// Object; on Linux, whether it was restarted under Landlock and the system call
    /// filter applies to all of its threads.
    /// </summary>
    public static bool Entered { get; private set; }

    /// <summary>
    /// On Linux, replaces the process with a new run of the same program and
    /// environment, already restricted to reading and marked with
    /// <see cref="Restarted"/>, so that descriptors opened with close-on-exec do not
    /// survive into it. Nothing happens when the process was already restarted or
    /// <see cref="NoRestart"/> is given.
    /// </summary>
    public static void RestartWithFilesClosed(string[] args)
    {
        // Set before any return, because Enter later relies on it to skip Landlock and to count
        // the process as contained.
        _restarted = args.Contains(Restarted);
        if (!OperatingSystem.IsLinux() || _restarted || args.Contains(NoRestart)) { return; }
        try
        {
            // The same command line, with the marker as one more argument.
            byte[] cmdline = [.. File.ReadAllBytes("/proc/self/cmdline"), .. System.Text.Encoding.UTF8.GetBytes(Restarted), 0];
            // The environment is read as the raw zero-separated block so that it can be handed to
            // execve unchanged.
            var environment = File.ReadAllBytes("/proc/self/environ");
            // Without a program path there is nothing to execute, so the process stays as it is
            // and is never counted as contained.
            if (Environment.ProcessPath is not { } program) { return; }
            // Landlock can only be applied by a process that may not gain privileges.
            if (prctl(PR_SET_NO_NEW_PRIVS, 1, 0, 0, 0) is not 0) { return; }
            // No restart without the restrictions, which the replacement inherits.
            if (!RestrictFiles()) { return; }
            // On success execve does not return. If it fails, the process keeps running under
            // Landlock without the restart marker, so Enter will not report it as contained.
            Execute(program, cmdline, environment);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// <summary>
    /// Replaces the process with the given program, handing it a command line and an
    /// environment that are each a block of zero-terminated strings.
    /// </summary>
    static unsafe void Execute(string program, byte[] commandLine, byte[] environment)
    {
        // One extra byte for the terminating zero execve expects: a 10-byte UTF-8 path takes an
        // 11-byte array.
        var path = new byte[1 + System.Text.Encoding.UTF8.GetByteCount(program)];
        var written = System.Text.Encoding.UTF8.GetBytes(program, path);
        path[written] = 0;

        // The blocks stay pinned until execve runs, because the pointer arrays point into them.
        fixed (byte* first = path, block = commandLine, name = environment)
        fixed (byte** arguments = PointersToStrings(block, commandLine.Length),
                      variables = PointersToStrings(name, environment.Length))
        { execve(first, arguments, variables); }
    }

    /// <summary>
    /// The pointers to the strings of a block of them separated by zeros, plus the
    /// null pointer that ends the array.
    /// </summary>
    static unsafe byte*[] PointersToStrings(byte* block, int length)
    {
        // Pointers are held as nint, because a generic list cannot hold pointer types.
        List<nint> starts = [];
        var from = 0;
        for (var index = 0; index < length; index++)
        {
            // Only a zero ends a string, so bytes after the last zero are never listed. An empty
            // block gives just the terminating null.
            if (block[index] is not 0) { continue; }
            starts.Add((nint)(block + from));
            from = index + 1;
        }
        // The extra slot stays null and ends the array for execve.
        var pointers = new byte*[starts.Count + 1];
        for (var index = 0; index < starts.Count; index++) { pointers[index] = (byte*)starts[index]; }
        return pointers;
    }

    /// <summary>
    /// Restricts the calling process, where the platform allows. On <em>Windows</em>
    /// the host has already placed the process in a Job Object, so this only checks
    /// that it is there. On Linux it applies Landlock, unless a restart already did,
    /// and the system call filter.
    /// </summary>
    public static void Enter()
    {
        // On Windows containment comes from the host, so only membership of a Job Object is
        // checked and nothing is applied here.
        if (OperatingSystem.IsWindows()) { Entered = WindowsContainer.ThisProcessIsContained(); return; }
        if (!OperatingSystem.IsLinux()) { return; }
        try
        {
            // Needed again even after a restart, because seccomp without privilege refuses to
            // install a filter unless this flag is set.
            if (prctl(PR_SET_NO_NEW_PRIVS, 1, 0, 0, 0) is not 0) { return; }
            // On a restart Landlock is already on, inherited from the process that
            // restarted.
            if (!_restarted) { RestrictFiles(); }
            // The filter is applied after Landlock, so the Landlock calls are made before any
            // filter is in place.
            var restricted = RestrictCalls();
            // Containment needs all three: an inherited ruleset from a restart, proof that the
            // root cannot be opened, and a filter on every thread. Landlock applied here alone
            // leaves descriptors from before it open, so it does not count.
            Entered = _restarted && FilesAreClosed() && restricted;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// <summary>
    /// Whether the filesystem is closed to this process: the root folder, which no
    /// rule allows, cannot be opened.
    /// </summary>
    static bool FilesAreClosed()
    {
        // O_DIRECTORY|O_CLOEXEC.
        var descriptor = open("/", 0x1_0000 | 0x80000);
        // Any failure to open counts as closed, not just one caused by Landlock.
        if (descriptor < 0) { return true; }
        close(descriptor);
        return false;
    }

    /// <summary>
    /// Applies a Landlock ruleset that handles every filesystem right the kernel knows
    /// and grants only reading the folders in <see cref="ReadableFolders"/>.
    /// </summary>
    static unsafe bool RestrictFiles()
    {
        // Version 2 adds REFER, version 3 TRUNCATE; from version 4 on the attribute
        // also carries the network field, which is left empty.
        var version = syscall(SYS_landlock_create_ruleset, 0, 0, LANDLOCK_CREATE_RULESET_VERSION);
        // Below 1 is an error, meaning Landlock is unsupported or turned off.
        if (version < 1) { return false; }
        // A right is only handled if the kernel knows it. Naming an unknown bit makes ruleset
        // creation fail.
        var handled = EverythingBeforeRefer | (version >= 2 ? AccessRefer : 0UL) |
            (version >= 3 ? AccessTruncate : 0UL);
        var attribute = new RulesetAttr { HandledAccessFs = handled };
        // Older kernels reject the 16-byte form that includes the network field, so they get only
        // the first 8 bytes.
        var size = version >= 4 ? 16 : 8;
        var descriptor = (int)syscall(SYS_landlock_create_ruleset, (nint)(&attribute), (ulong)size, 0UL);
        if (descriptor < 0) { return false; }
        try
        {
            // Rules that fail to add are ignored. A folder that is missing only narrows what can
            // be read.
            foreach (var path in ReadableFolders()) { AllowReading(descriptor, path); }
            // After this the ruleset binds the process and every child, even once its descriptor
            // is closed.
            return syscall(SYS_landlock_restrict_self, descriptor, 0, 0) is 0;
        }
        finally { close(descriptor); }
    }

    /// <summary>
    /// Where the helper's program and the runtime live, and what the runtime, the
    /// fonts and the system libraries read while the helper draws.
    /// </summary>
    static IEnumerable<string> ReadableFolders()
    {
        // The helper's own folder, where its program and assemblies are.
        yield return AppContext.BaseDirectory;
        // Takes the framework folder from the folder of the core library, falling back to the
        // helper's own folder.
        var assembly = Path.GetDirectoryName(typeof(object).Assembly.Location) ?? AppContext.BaseDirectory;
        // The whole installation is allowed, not just the framework, so the host and resolver
        // files next to it can be read as well.
        yield return DotnetRootOf(assembly) ?? assembly;
        yield return "/etc/dotnet";
        yield return "/etc/ld.so.cache";
        yield return "/usr/share/fonts";
        yield return "/usr/share/X11/fonts";
        yield return "/usr/local/share/fonts";
        yield return "/usr/lib";
        yield return "/lib";
        yield return "/lib64";
        yield return "/etc/fonts";
        yield return "/etc/ssl/openssl.cnf";
        // The runtime's view of itself, its cgroup limits and the machine's
        // processors and memory.
        yield return "/proc/self";
        // cgroup and processor files are read by the runtime to size its thread pool and heap.
        yield return "/sys/fs/cgroup";
        yield return "/sys/devices/system/cpu";
        yield return "/sys/devices/system/node";
        yield return "/proc/stat";
        yield return "/proc/meminfo";
        // A lone file, so it gets file rights only and never directory listing.
        yield return "/dev/urandom";
    }

    /// <summary>
    /// The installation folder above a shared-framework folder, or <c>null</c> when the
    /// folder is not one.
    /// </summary>
    internal static string? DotnetRootOf(string runtimeFolder)
    {
        // .../dotnet/shared/Microsoft.NETCore.App/<version>.
        var framework = new DirectoryInfo(runtimeFolder).Parent;
        // Needs exactly two levels of parent names. A self-contained layout returns null here.
        var shared = framework?.Parent;
        if (framework?.Name != "Microsoft.NETCore.App" || shared?.Name != "shared") { return null; }
        return shared.Parent?.FullName;
    }

    // A path that cannot be opened is simply left out.
    static unsafe void AllowReading(int ruleset, string path)
    {
        // O_PATH|O_CLOEXEC — the fd is bound to the inode at open time.
        var descriptor = open(path, 0x20_0000 | 0x80000);
        // A missing path gets no rule, and so stays unreadable.
        if (descriptor < 0) { return; }
        try
        {
            // Reading a directory's entries can only be granted on a directory.
            var rights = Directory.Exists(path)
                ? Reading
                : AccessReadFile | AccessExecute;
            var attribute = new PathBeneathAttr { AllowedAccess = rights, ParentFd = descriptor };
            // The result is ignored, so a rule the kernel rejects just leaves that path out.
            syscall(SYS_landlock_add_rule, ruleset, LANDLOCK_RULE_PATH_BENEATH, (ulong)(&attribute), 0UL);
        }
        finally { close(descriptor); }
    }

    /// <summary>
    /// The audit architecture value of one architecture, the number of its
    /// <c>seccomp</c> call, the calls refused outright and the signal calls allowed
    /// only when aimed at this process.
    /// </summary>
    sealed record Calls(uint Architecture, int Seccomp, int[] Refused, int[] SignalThisProcessOnly);

    /// <summary>
    /// The filter in classic BPF: a call from another architecture kills the process,
    /// a refused call and any x32 call are told <c>EPERM</c>, a signal call is allowed
    /// only when its first argument is this process, and everything else is allowed.
    /// </summary>
    static SockFilter[] FilterProgram(Calls calls, int thisProcess)
    {
        // Jump offsets count the instructions that follow, so the order of this list fixes every
        // target computed below.
        List<SockFilter> checks =
        [
            // load the architecture the call was made through
            new() { Code = BpfLoadWordAbs, K = DataArchitecture },
            // anything but the architecture this was assembled for is killed
            new() { Code = BpfJumpEqual, JumpTrue = 1, K = calls.Architecture },
            new() { Code = BpfReturn, K = SeccompKill },
            // load the system call number
            new() { Code = BpfLoadWordAbs, K = DataNumber },
        ];

        // the x32 check, one check per call and the allowance follow; then the
        // three instructions of the signal check, then the refusal
        var afterRefusals = 1 + calls.Refused.Length + calls.SignalThisProcessOnly.Length;
        // Index of the "refuse" target, the instruction that loads the first argument. Example:
        // with 4 header checks, 30 refused and 2 signal calls, it is 4 + 33 + 1 = 38.
        var refuse = checks.Count + afterRefusals + 1;
        // The final EPERM return sits three instructions after the signal check starts. With the
        // numbers above it is 41.
        var seccomp = refuse + 3;

        // numbers of the x32 ABI have bit 30 set
        checks.Add(new SockFilter { Code = BpfJumpAtLeast, JumpTrue = (byte)(seccomp - checks.Count - 1), K = X32NumbersStart });

        foreach (var call in calls.Refused)
        {
            checks.Add(new SockFilter { Code = BpfJumpEqual, JumpTrue = (byte)(seccomp - checks.Count - 1), K = (uint)call });
        }
        foreach (var call in calls.SignalThisProcessOnly)
        {
            // A signal call jumps to the argument check instead of being refused outright.
            checks.Add(new SockFilter { Code = BpfJumpEqual, JumpTrue = (byte)(refuse - checks.Count - 1), K = (uint)call });
        }
        checks.Add(new SockFilter { Code = BpfReturn, K = SeccompAllow });

        // a signal is allowed only when aimed at this process
        checks.Add(new SockFilter { Code = BpfLoadWordAbs, K = DataFirstArgument });
        // Falls through to allow on a match. Otherwise it skips one instruction and lands on
        // EPERM.
        checks.Add(new SockFilter { Code = BpfJumpEqual, JumpFalse = 1, K = (uint)thisProcess });
        checks.Add(new SockFilter { Code = BpfReturn, K = SeccompAllow });

        // Low 16 bits are the errno returned, 1, which is EPERM.
        checks.Add(new SockFilter { Code = BpfReturn, K = SeccompErrnoPerm });
        return [.. checks];
    }

    /// <summary>
    /// Installs the filter on every thread of the process. Where that fails it is
    /// installed on the calling thread alone, which does not count as restricted.
    /// </summary>
    static unsafe bool RestrictCalls()
    {
        // On any other architecture no filter is installed and the process is not counted as
        // contained.
        if (CallsHere() is not { } calls) { return false; }
        // The process id is fixed into the filter. This only holds because the filter is built
        // after the restart, in the process that will run.
        var filter = FilterProgram(calls, Environment.ProcessId);
        fixed (SockFilter* instructions = filter)
        {
            var program = new SockFprog { Length = (ushort)filter.Length, Filter = (nint)instructions };
            // TSYNC applies the filter to threads the runtime already started. Without it those
            // threads would stay unfiltered.
            if (syscall(calls.Seccomp, (nint)SECCOMP_SET_MODE_FILTER, SECCOMP_FILTER_FLAG_TSYNC, (ulong)(&program)) is 0)
            { return true; }
            // Fallback covering just this thread. Its result is ignored because the process is
            // reported uncontained either way.
            prctlPointer(PR_SET_SECCOMP, SECCOMP_MODE_FILTER, (nint)(&program));
            return false;
        }
    }

    /// <summary>The numbers and the architecture value of the calls made from here.</summary>
    static Calls? CallsHere() => RuntimeInformation.ProcessArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => new Calls(
            AuditArchX8664,
            317,
            [
            // sockets
            41, 42, 43, 49, 50, 288,
            // starting programs
            59, 322,
            // other processes: tracing, their memory and descriptors, queued signals
            101, 310, 311, 438, 200, 129, 297, 424, 434,
            // io_uring
            425, 426, 427,
            // permissions and owners
            90, 91, 268, 452, 92, 93, 94, 260,
            // extended attributes
            188, 189, 190, 197, 198, 199, 463, 466,
            // timestamps
            132, 235, 261, 280],
            // kill, tgkill
            [62, 234]),
        System.Runtime.InteropServices.Architecture.Arm64 => new Calls(
            AuditArchAarch64,
            277,
            [
            // sockets
            198, 203, 202, 200, 201, 242,
            // starting programs
            221, 281,
            // other processes: tracing, their memory and descriptors, queued signals
            117, 270, 271, 438, 130, 138, 240, 424, 434,
            // io_uring
            425, 426, 427,
            // permissions and owners
            52, 53, 452, 54, 55,
            // extended attributes
            5, 6, 7, 14, 15, 16, 463, 466,
            // timestamps
            88],
            // kill, tgkill
            [129, 131]),
        _ => null,
    };

    // Landlock's system call numbers, the same on every architecture.
    const int SYS_landlock_create_ruleset = 444, SYS_landlock_add_rule = 445, SYS_landlock_restrict_self = 446;

    /// <summary>
    /// Passing the version flag with an empty attribute asks for the Landlock ABI version instead
    /// of creating a ruleset.
    /// </summary>
    const uint LANDLOCK_CREATE_RULESET_VERSION = 1, LANDLOCK_RULE_PATH_BENEATH = 1;
    const ulong AccessExecute = 1 << 0, AccessWriteFile = 1 << 1, AccessReadFile = 1 << 2,
        AccessReadDir = 1 << 3, AccessRemoveDir = 1 << 4, AccessRemoveFile = 1 << 5,
        AccessMakeChar = 1 << 6, AccessMakeDir = 1 << 7, AccessMakeReg = 1 << 8,
        AccessMakeSock = 1 << 9, AccessMakeFifo = 1 << 10, AccessMakeBlock = 1 << 11,
        AccessMakeSym = 1 << 12, AccessRefer = 1 << 13, AccessTruncate = 1 << 14;
    /// <summary>
    /// Every filesystem right the kernel knew before REFER.
    /// </summary>
    const ulong EverythingBeforeRefer = AccessExecute | AccessWriteFile | AccessReadFile |
        AccessReadDir | AccessRemoveDir | AccessRemoveFile | AccessMakeChar | AccessMakeDir |
        AccessMakeReg | AccessMakeSock | AccessMakeFifo | AccessMakeBlock | AccessMakeSym;

    /// <summary>
    /// The rights given to directories in AllowReading.
    /// </summary>
    const ulong Reading = AccessReadFile | AccessReadDir | AccessExecute;

    /// <summary>
    /// Option and mode numbers for prctl from the Linux headers.
    /// </summary>
    const int PR_SET_NO_NEW_PRIVS = 38, PR_SET_SECCOMP = 22, SECCOMP_MODE_FILTER = 2;

    const int SECCOMP_SET_MODE_FILTER = 1;
    const uint SECCOMP_FILTER_FLAG_TSYNC = 1;
    /// <summary>
    /// Audit architecture values from the kernel's audit header. They are the values the filter
    /// checks against the architecture field.
    /// </summary>
    const uint AuditArchX8664 = 0xC000003E, AuditArchAarch64 = 0xC00000B7;

    // the x32 ABI's numbers are the x86-64 ones plus bit 30
    const uint X32NumbersStart = 0x40000000;
    /// <summary>
    /// Classic BPF opcodes: load a word at an absolute offset, jump if equal, jump if greater or
    /// equal, and return.
    /// </summary>
    const ushort BpfLoadWordAbs = 0x20, BpfJumpEqual = 0x15, BpfJumpAtLeast = 0x35, BpfReturn = 0x06;
    /// <summary>
    /// The seccomp actions allow, kill the process, and return an errno.
    /// </summary>
    const uint SeccompAllow = 0x7FFF0000, SeccompKill = 0x80000000, SeccompErrnoPerm = 0x00050001;

    // offsets into struct seccomp_data
    const uint DataNumber = 0, DataArchitecture = 4, DataFirstArgument = 16;

    /// <summary>One (struct landlock_path_beneath_attr), packed as the kernel declares it.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct PathBeneathAttr { public ulong AllowedAccess; public int ParentFd; }

    /// <summary>One (struct sock_filter), as the kernel declares it.</summary>
    struct SockFilter { public ushort Code; public byte JumpTrue, JumpFalse; public uint K; }

    /// <summary>One (struct landlock_ruleset_attr).</summary>
    struct RulesetAttr { public ulong HandledAccessFs, HandledAccessNet; }

    /// <summary>One (struct sock_fprog).</summary>
    struct SockFprog { public ushort Length; public nint Filter; }

    /// <summary>
    /// SetLastError keeps errno readable through Marshal after the call.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int prctl(int option, ulong a, ulong b, ulong c, ulong d);

    // For PR_SET_SECCOMP, whose third argument is a pointer.
    [DllImport("libc", EntryPoint = "prctl", SetLastError = true)]
    static extern int prctlPointer(int option, ulong mode, nint program);

    /// <summary>
    /// Arguments not passed are left to whatever the registers hold. That is harmless for calls
    /// that ignore them.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern long syscall(long number, nint a, ulong b, ulong c);

    /// <summary>
    /// The four-argument form, needed where the last argument is a flag that must be zero.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern long syscall(long number, nint a, ulong b, ulong c, ulong d);

    /// <summary>
    /// Takes raw pointers, so the pinned buffers are handed to the kernel without being marshalled.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static unsafe extern int execve(byte* path, byte** arguments, byte** environment);

    /// <summary>
    /// Paths are marshalled as ANSI strings, which are UTF-8 on Linux.
    /// </summary>
    [DllImport("libc", CharSet = CharSet.Ansi, SetLastError = true)]
    static extern int open(string path, int flags);

    /// <summary>
    /// Errors from close are ignored.
    /// </summary>
    [DllImport("libc")]
    static extern int close(int descriptor);
}
