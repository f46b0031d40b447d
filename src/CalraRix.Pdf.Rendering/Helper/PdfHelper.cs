namespace CalraRix.Pdf.Rendering.Helper;

using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

/// <summary>
/// The front end of the PDF helper: the child processes, each this same program started with
/// <c>--pdf-helper</c>, that do all of PDFium's work, so that a document that crashes or hangs
/// the engine costs a restart of the helper and never the window.
///
/// <para>
/// Each <see cref="Worker"/> is one child, answering one request at a time, most urgent first.
/// A document lives on one worker, its home, which is sent its bytes once and then only the ids
/// of the document and its sessions. A child that dies or stops answering is given up on for the
/// request it was on and started again for the next; what it had been sent is sent again as it
/// is needed.
/// </para>
/// </summary>
public sealed class PdfHelper
{
    /// <summary>
    /// Two children: a document being read on one is not held up by thumbnails or a saved-copy
    /// check on the other.
    /// </summary>
    const int Workers = 2;

    /// <summary>
    /// How long one request may take before its child is taken to have hung. A page is drawn in
    /// well under a second; this is long enough for a page that is truly heavy.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    /// <summary>The wait after a child that could not be started, doubled for each failure in a row.</summary>
    static readonly TimeSpan FirstPause = TimeSpan.FromSeconds(1), LongestPause = TimeSpan.FromMinutes(1);

    /// <summary>What an argument the child reads carries beyond its bytes: op, id, counts and flags.</summary>
    const int Framing = 64;

    /// <summary>The helper the whole program shares.</summary>
    public static PdfHelper Shared { get; } = new();

    readonly Worker[] _workers;

    /// <summary>The documents in use, one per byte array (by reference, not by content).</summary>
    readonly Dictionary<byte[], RemoteDocument> _documents = new(ReferenceEqualityComparer.Instance);

    readonly object _gate = new();
    int _lastSession;
    int _lastDocument;

    PdfHelper()
    {
        _workers = new Worker[Workers];
        for (var index = 0; index < Workers; index++) { _workers[index] = new Worker(this, index + 1); }
    }

    /// <summary>Raised with the sentence a request was given up with, when a child died or hung on it or could not start.</summary>
    public event Action<string>? GaveUp;

    /// <summary>Raised with every line a child wrote to its stderr, as it wrote it.</summary>
    public event Action<string>? Said;

    /// <summary>
    /// Waits up to <paramref name="patience"/> for a request and returns its answer. Past that it
    /// throws <see cref="OperationCanceledException"/>; a request that failed throws what it failed
    /// with, not wrapped.
    /// </summary>
    public static T Wait<T>(Task<T> task, TimeSpan patience)
    {
        try
        {
            if (!task.Wait(patience)) { throw new OperationCanceledException("The PDF helper did not answer in time."); }
        }
        catch (AggregateException wrapped) when (wrapped.InnerException is { } inner)
        {
            ExceptionDispatchInfo.Capture(inner).Throw();
        }
        return task.Result;
    }

    /// <summary>
    /// Starts the first child now, so the runtime's start, the child's restart into its sandbox and
    /// PDFium's loading are behind it before the first document comes.
    /// </summary>
    public void StartEarly() => _workers[0].Enqueue(new Warming());

    /// <summary>The document's own metadata, read in the helper.</summary>
    public Task<PdfDocumentInfo> InfoAsync(byte[] pdf, string? password) =>
        AboutFile(PipeOp.DocumentInfo, pdf, password, ReadInfo);

    /// <summary>The size of every page, read in the helper without drawing any.</summary>
    public Task<IReadOnlyList<PdfPageSize>> MeasureAsync(byte[] pdf, string? password) =>
        AboutFile(PipeOp.Measure, pdf, password, from =>
        {
            var count = from.CheckedCount(sizeof(double) * 2);
            var sizes = new List<PdfPageSize>(count);
            for (var index = 0; index < count; index++) { sizes.Add(new PdfPageSize(from.ReadDouble(), from.ReadDouble())); }
            return (IReadOnlyList<PdfPageSize>)sizes;
        });

    /// <summary>
    /// The file's size and page count, or <c>null</c> when the helper could not tell. Never
    /// throws: it only decides how a file is opened, never whether.
    /// </summary>
    public async Task<FileStats?> FileStatsAsync(byte[] pdf, string? password)
    {
        try
        {
            return await AboutFile(PipeOp.FileStats, pdf, password,
                from => new FileStats(pdf.Length, from.ReadInt32())).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HelperGaveUpException or InvalidOperationException)
        {
            return null;
        }
    }

    internal int NextSessionId() => Interlocked.Increment(ref _lastSession);

    /// <summary>
    /// The document for these bytes: the one already in use when another session is open on the
    /// same array, so they share its id and its record of refused pages.
    /// </summary>
    internal RemoteDocument DocumentFor(byte[] pdf)
    {
        lock (_gate)
        {
            if (!_documents.TryGetValue(pdf, out var document))
            {
                _documents[pdf] = document = new RemoteDocument(++_lastDocument, pdf);
            }
            document.Users++;
            return document;
        }
    }

    /// <summary>
    /// Queues one request of a session on its document's worker, and returns its answer as
    /// <paramref name="reply"/> reads it. A page the helper already gave up on is refused at once.
    /// </summary>
    internal Task<T> Run<T>(HelperPriority priority, RemoteDocument document, int page, RemoteSession session,
        Action<BinaryWriter> request, Func<BinaryReader, T> reply)
    {
        if (document.RefusalFor(page) is { } refused) { return Task.FromException<T>(new HelperGaveUpException(refused)); }
        // A document past the largest frame would break the stream; it is turned away before.
        if (document.Pdf.Length > HelperWire.MaxFrame - Framing)
        {
            return Task.FromException<T>(new HelperGaveUpException(
                document.GiveUpOn(-1, "it is too large for the PDF helper")));
        }

        var asked = new Request<T>(priority, session, page, request, reply);
        Worker home;
        lock (_gate)
        {
            // A document stays where it was first sent, so its bytes go to one child only.
            if (document.Home is null)
            {
                document.Home = Quietest(worker => worker.Homes);
                document.Home.Homes++;
            }
            home = document.Home;
        }
        home.Enqueue(asked);
        return asked.Answer;
    }

    /// <summary>
    /// Closes a session without waiting: its queued requests are dropped, and the worker that
    /// opened it is told to close it. Once no session is left on a document, it is forgotten.
    /// </summary>
    internal void CloseSession(RemoteSession session)
    {
        session.Closed = true;
        var document = session.Document;
        bool last;
        Worker? home;
        lock (_gate)
        {
            home = document.Home;
            last = --document.Users <= 0;
            if (last && _documents.TryGetValue(document.Pdf, out var held) && held == document)
            {
                _documents.Remove(document.Pdf);
                if (home is not null) { home.Homes--; }
            }
        }
        // A session's requests all go to its document's home, so only that worker can have opened it.
        home?.Enqueue(new Closing(session.Id, last ? document.Id : null));
    }

    /// <summary>
    /// One request about a file as a whole, its bytes and password sent with it, on the worker
    /// with the least to do.
    /// </summary>
    Task<T> AboutFile<T>(PipeOp op, byte[] pdf, string? password, Func<BinaryReader, T> reply)
    {
        if (pdf.Length > HelperWire.MaxFrame - Framing)
        {
            return Task.FromException<T>(new HelperGaveUpException("This document is too large for the PDF helper."));
        }
        var asked = new Request<T>(HelperPriority.Now, null, -1,
            to =>
            {
                to.Write((byte)op);
                to.Write(0);
                to.WriteBytes(pdf);
                to.WriteOptional(password!);
            },
            reply)
        { Room = pdf.Length + RoomFor(password) };
        Worker worker;
        lock (_gate) { worker = Quietest(each => each.Waiting); }
        worker.Enqueue(asked);
        return asked.Answer;
    }

    /// <summary>The pinned room a body carrying <paramref name="password"/> takes at most, its bytes aside.</summary>
    static int RoomFor(string? password) => Framing + (password is null ? 0 : System.Text.Encoding.UTF8.GetByteCount(password));

    /// <summary>The worker with the least of something, the first of those tied.</summary>
    Worker Quietest(Func<Worker, int> load) => _workers.MinBy(load)!;

    /// <summary>
    /// The metadata as the helper wrote it; the dates are read again from the text the document
    /// stored.
    /// </summary>
    static PdfDocumentInfo ReadInfo(BinaryReader from)
    {
        var texts = new string?[9];
        for (var index = 0; index < texts.Length; index++) { texts[index] = from.ReadOptional(); }
        var secured = from.ReadBoolean();
        var revision = from.ReadInt32();
        return new PdfDocumentInfo
        {
            Title = texts[0],
            Author = texts[1],
            Subject = texts[2],
            Keywords = texts[3],
            Creator = texts[4],
            Producer = texts[5],
            CreatedText = texts[6],
            Created = PdfDocumentInfo.ParseDate(texts[6]),
            ModifiedText = texts[7],
            Modified = PdfDocumentInfo.ParseDate(texts[7]),
            Version = texts[8],
            SecurityRevision = secured ? revision : null,
            Permissions = from.ReadUInt32(),
            IsTagged = from.ReadBoolean(),
            SignatureCount = from.ReadInt32(),
        };
    }

    /// <summary>Something for a worker to do, in its turn.</summary>
    internal abstract class Job(HelperPriority priority)
    {
        public HelperPriority Priority { get; } = priority;

        /// <summary>Does it on the worker's own thread.</summary>
        public abstract void Serve(Worker worker);
    }

    /// <summary>Only starts the child, when it is not running yet.</summary>
    sealed class Warming() : Job(HelperPriority.Now)
    {
        public override void Serve(Worker worker)
        {
            // A child that cannot start has already said so through GaveUp.
            try { worker.Running(); }
            catch (HelperGaveUpException) { }
        }
    }

    /// <summary>Tells a worker's child that a session, and maybe its document, is done with.</summary>
    sealed class Closing(int session, int? document) : Job(HelperPriority.Now)
    {
        public override void Serve(Worker worker) => worker.Forget(session, document);
    }

    /// <summary>One request and the task that gets its answer.</summary>
    sealed class Request<T>(
        HelperPriority priority, RemoteSession? session, int page,
        Action<BinaryWriter> request, Func<BinaryReader, T> reply) : Job(priority)
    {
        readonly TaskCompletionSource<T> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<T> Answer => _answer.Task;

        /// <summary>
        /// For a body that carries a password: the bytes it takes at most. It is then written into
        /// a pinned buffer of that size, cleared once sent. Zero for a body that carries none.
        /// </summary>
        public int Room { get; init; }

        public override void Serve(Worker worker)
        {
            try
            {
                _answer.TrySetResult(worker.Exchange(session, page, request, reply, Room));
            }
            catch (OperationCanceledException) { _answer.TrySetCanceled(); }
            catch (Exception exception) { _answer.TrySetException(exception); }
        }
    }

    /// <summary>
    /// One child process and the requests waiting for it, served one at a time on a thread of its
    /// own. The child is started on the first request, and again on the next after it died or hung.
    /// </summary>
    internal sealed class Worker
    {
        readonly PdfHelper _owner;
        readonly int _number;

        /// <summary>Most urgent first; within a priority, in the order asked.</summary>
        readonly PriorityQueue<Job, (HelperPriority, long)> _queue = new();
        long _asked;
        Thread? _thread;

        // Only touched on the worker's thread.
        Process? _child;
        Stream? _toChild, _fromChild;
        nint _job;
        readonly HashSet<int> _loaded = [];
        readonly HashSet<int> _opened = [];
        bool _hung;
        int _failedStarts;
        DateTime _notBefore;
        string? _lastSaid;

        public Worker(PdfHelper owner, int number)
        {
            _owner = owner;
            _number = number;
        }

        /// <summary>How many documents call this worker home; changed under the helper's lock.</summary>
        public int Homes { get; set; }

        /// <summary>How many requests wait for this worker.</summary>
        public int Waiting
        {
            get { lock (_queue) { return _queue.Count; } }
        }

        /// <summary>The running child's process id, 0 when none runs.</summary>
        internal int ChildId { get; private set; }

        public void Enqueue(Job job)
        {
            lock (_queue)
            {
                _queue.Enqueue(job, (job.Priority, ++_asked));
                if (_thread is null)
                {
                    _thread = new Thread(Serve) { IsBackground = true, Name = $"PDF helper {_number}" };
                    _thread.Start();
                }
                Monitor.Pulse(_queue);
            }
        }

        void Serve()
        {
            while (true)
            {
                Job job;
                lock (_queue)
                {
                    while (_queue.Count == 0) { Monitor.Wait(_queue); }
                    job = _queue.Dequeue();
                }
                job.Serve(this);
            }
        }

        /// <summary>
        /// Sends one request of a session, first sending the child the document and opening the
        /// session where it has not had them yet, and reads the answer.
        /// </summary>
        public T Exchange<T>(RemoteSession? session, int page, Action<BinaryWriter> request, Func<BinaryReader, T> reply, int room)
        {
            var document = session?.Document;
            // A request of a session closed while it waited is not worth answering.
            if (session is { Closed: true }) { throw new OperationCanceledException(); }
            if (document?.RefusalFor(page) is { } refused) { throw new HelperGaveUpException(refused); }
            Running();

            try
            {
                if (document is not null && session is not null)
                {
                    if (_loaded.Add(document.Id))
                    {
                        Send(to =>
                        {
                            to.Write((byte)PipeOp.LoadDocument);
                            to.Write(document.Id);
                            to.WriteBytes(document.Pdf);
                        }, document.Pdf.Length + Framing, secret: false);
                    }
                    if (_opened.Add(session.Id))
                    {
                        Send(to =>
                        {
                            to.Write((byte)PipeOp.OpenSession);
                            to.Write(session.Id);
                            to.Write(document.Id);
                            to.Write(session.Scale);
                            to.WriteOptional(session.Password!);
                        }, RoomFor(session.Password), secret: true);
                    }
                    document.RunningOn = this;
                }

                var from = Send(request, room, secret: room > 0);
                try
                {
                    return reply(from);
                }
                catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException)
                {
                    // An answer that does not read as it should means the two ends are out of
                    // step, and nothing more the child says can be trusted.
                    Stop();
                    throw new HelperGaveUpException(GiveUp(document, page, "the PDF helper answered out of step"));
                }
            }
            catch (HelperStopped stopped)
            {
                var why = _hung ? "the PDF helper took too long" : "the PDF helper stopped";
                if (stopped.Message.Length > 0) { why += " (" + stopped.Message + ")"; }
                Stop();
                throw new HelperGaveUpException(GiveUp(document, page, why));
            }
            finally
            {
                if (document is not null) { document.RunningOn = null; }
            }
        }

        /// <summary>
        /// Gives up on a page, or on the request when it is about no document, and says so through
        /// <see cref="GaveUp"/>.
        /// </summary>
        string GiveUp(RemoteDocument? document, int page, string why)
        {
            var sentence = document?.GiveUpOn(page, why) ?? "This document could not be read: " + why + ".";
            _owner.GaveUp?.Invoke(sentence);
            return sentence;
        }

        /// <summary>Tells the child a session, and maybe its document, is gone, when it had them.</summary>
        public void Forget(int session, int? document)
        {
            if (_child is null) { return; }
            try
            {
                if (_opened.Remove(session)) { Send(to => { to.Write((byte)PipeOp.CloseSession); to.Write(session); }, 0, false); }
                if (document is { } id && _loaded.Remove(id))
                {
                    Send(to => { to.Write((byte)PipeOp.DropDocument); to.Write(id); }, 0, false);
                }
            }
            catch (HelperStopped) { Stop(); }
            // The child refused it; it has nothing left to close.
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Makes sure the child runs, starting it when it does not. A child that could not be
        /// started is not tried again for a while, which grows with each failure in a row.
        /// </summary>
        public void Running()
        {
            if (_child is not null) { return; }
            if (DateTime.UtcNow < _notBefore) { throw new HelperGaveUpException(NotStarted()); }
            try
            {
                Start();
                var hello = Send(to => { to.Write((byte)PipeOp.Hello); to.Write(0); }, 0, false);
                ChildId = hello.ReadInt32();
                _failedStarts = 0;
            }
            catch (Exception exception) when (exception is HelperStopped or InvalidOperationException or
                System.ComponentModel.Win32Exception or IOException or EndOfStreamException)
            {
                // Once the child is gone, its last line on stderr has been read: that says why.
                Stop();
                _lastSaid = exception is HelperStopped ? _lastSaid : exception.Message;
                var pause = FirstPause * Math.Pow(2, Math.Min(_failedStarts++, 6));
                _notBefore = DateTime.UtcNow + (pause < LongestPause ? pause : LongestPause);
                var sentence = NotStarted();
                _owner.GaveUp?.Invoke(sentence);
                throw new HelperGaveUpException(sentence);
            }
        }

        string NotStarted() => "The PDF helper could not be started: " + (_lastSaid ?? "it stopped at once") + ".";

        /// <summary>
        /// Starts this program again as <c>--pdf-helper</c>. Started through the <c>dotnet</c>
        /// host, the host is given the program's own assembly first.
        /// </summary>
        void Start()
        {
            var program = Environment.ProcessPath ?? throw new InvalidOperationException("this program's path is not known");
            var start = new ProcessStartInfo(program)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            if (Path.GetFileNameWithoutExtension(program).Equals("dotnet", StringComparison.OrdinalIgnoreCase) &&
                Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry)
            {
                start.ArgumentList.Add(entry);
            }
            start.ArgumentList.Add("--pdf-helper");

            _lastSaid = null;
            _hung = false;
            var child = Process.Start(start) ?? throw new InvalidOperationException("no process was started");
            child.ErrorDataReceived += (_, line) =>
            {
                if (line.Data is null) { return; }
                _lastSaid = line.Data;
                _owner.Said?.Invoke(line.Data);
            };
            child.BeginErrorReadLine();
            if (OperatingSystem.IsWindows()) { _job = WindowsContainer.Contain(child); }
            _child = child;
            _toChild = child.StandardInput.BaseStream;
            _fromChild = child.StandardOutput.BaseStream;
        }

        /// <summary>Ends the child, if one runs, and forgets all it had been sent.</summary>
        void Stop()
        {
            var child = _child;
            _child = null;
            _toChild = _fromChild = null;
            ChildId = 0;
            _loaded.Clear();
            _opened.Clear();
            if (child is not null)
            {
                try
                {
                    child.Kill();
                    // Waits for the end of its stderr as well, so everything it said is passed on.
                    child.WaitForExit();
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                child.Dispose();
            }
            if (OperatingSystem.IsWindows()) { WindowsContainer.Release(_job); }
            _job = nint.Zero;
        }

        /// <summary>
        /// Writes one request frame and reads the answer's frame, handing back a reader on what
        /// follows its status. A child that does not answer within <see cref="Patience"/> is ended.
        /// </summary>
        BinaryReader Send(Action<BinaryWriter> request, int room, bool secret)
        {
            // Sized beforehand where the size is known, so a document's bytes are not copied again
            // and again as the body grows.
            var body = secret ? Pinned(room) : new MemoryStream(room);
            byte[] frame;
            var child = _child!;
            // Ending the child is what breaks the wait for an answer that does not come.
            using (new Timer(_ =>
                   {
                       _hung = true;
                       try { child.Kill(); }
                       catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                   }, null, Patience, Timeout.InfiniteTimeSpan))
            {
                try
                {
                    using (var to = new BinaryWriter(body, System.Text.Encoding.UTF8, leaveOpen: true)) { request(to); }
                    HelperWire.WriteFrame(_toChild!, body);
                    frame = HelperWire.ReadFrame(_fromChild!);
                }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException)
                {
                    throw new HelperStopped(exception is EndOfStreamException ? "" : exception.Message);
                }
                catch (InvalidDataException)
                {
                    throw new HelperStopped("it answered out of step");
                }
                finally
                {
                    // The only copy of a password this side of the pipe, cleared once sent.
                    if (secret) { CryptographicOperations.ZeroMemory(body.GetBuffer()); }
                }
            }
            if (frame is null) { throw new HelperStopped(""); }

            var from = new BinaryReader(new MemoryStream(frame, writable: false));
            switch ((ReplyStatus)from.ReadByte())
            {
                case ReplyStatus.Answered: return from;
                case ReplyStatus.NeedsPassword: throw new PasswordRequiredException(from.ReadString());
                default: throw new InvalidOperationException(from.ReadString());
            }
        }

        /// <summary>A body of at most <paramref name="room"/> bytes that the collector never moves or copies.</summary>
        static MemoryStream Pinned(int room)
        {
            var body = new MemoryStream(HelperWire.PinnedBytes(room), 0, room, writable: true, publiclyVisible: true);
            body.SetLength(0);
            return body;
        }
    }

    /// <summary>The child ended, or its stream broke, before it answered.</summary>
    sealed class HelperStopped(string message) : Exception(message);
}
