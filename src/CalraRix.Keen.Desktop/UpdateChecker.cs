using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Asks the Keen site whether a newer build is out. A failed or malformed answer is reported as Failed and nothing else: an
/// unanswered check must never decline a new version or withhold an old one.
/// </summary>
internal sealed class UpdateCheck : IDisposable
{
    /// <summary>
    /// How long the site gets to answer.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    public const string ManifestAddress = "https://updates.example/downloads/manifest.json";

    public const string DownloadPage = "https://updates.example/download.html";

    /// <summary>
    /// The largest answer worth reading.
    /// </summary>
    internal const long MaxManifestBytes = 64 * 1024;

    /// <summary>
    /// Property names also match regardless of case, beside the names set on UpdateManifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpMessageHandler _handler;

    private string _manifestAddress;

    private string _currentVersion;

    private bool _linux;

    /// <param name="handler">The channel the check speaks through. Owned: <see cref="Dispose"/> releases it.</param>
    /// <param name="manifestAddress">Where the release metadata lives. Must be <c>https</c>.</param>
    /// <param name="currentVersion">The version the running build reports.</param>
    /// <param name="linux">Whether the Linux entries of the manifest apply.</param>
    public UpdateCheck(HttpMessageHandler handler, string manifestAddress, string currentVersion, bool linux)
    {
        _handler = handler;
        _manifestAddress = manifestAddress;
        _currentVersion = currentVersion;
        _linux = linux;
    }

    /// <summary>
    /// The check this computer runs, on the Keen endpoint.
    /// </summary>
    public static UpdateCheck ForThisComputer()
    {
        // A fresh handler per check object; Dispose releases it.
        SocketsHttpHandler channel = new()
        {
            // The manifest needs neither cookies nor compression.
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
        };

        // ErrorReport.Version() supplies the running version. If it does not parse, RunAsync
        // returns Failed without any request.
        return new UpdateCheck(channel, ManifestAddress, ErrorReport.Version(), OperatingSystem.IsLinux());
    }

    /// <summary>
    /// Asks the site once, reporting whatever it answers. Any failure is <see cref="UpdateCheckStatus.Failed"/>: an
    /// unanswered check must never decline a new version or withhold an old one.
    /// </summary>
    public async Task<UpdateCheckResult> RunAsync(CancellationToken cancel = default)
    {
        AppVersion current;
        if (!AppVersion.TryParse(_currentVersion, out current) || !TryHttps(_manifestAddress, out Uri? manifestUri))
        {
            // The raw text is reported because it did not parse and has no normalised form.
            return UpdateCheckResult.Failed(_currentVersion);
        }

        using HttpClient http = new(_handler, disposeHandler: false) { Timeout = Timeout };
        // The agent uses the normalised form, so a current version of "2.1" is sent as
        // "Keen/2.1.0".
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Keen/{current}");

        try
        {
            using HttpResponseMessage response = await http
                .GetAsync(manifestUri!, HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);

            // A missing Content-Length is null, and `is > MaxManifestBytes` is false for null, so
            // such answers go on to be read. BoundedStream then enforces the cap.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > MaxManifestBytes)
            {
                return UpdateCheckResult.Failed(current.ToString());
            }

            await using Stream body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);

            // A server that does not declare its length is not exempt; the stream stops after the limit either way.
            await using BoundedStream bounded = new(body, MaxManifestBytes);

            // Reading goes through the bounded stream, so an oversized body stops the parser
            // mid-document instead of being buffered whole.
            UpdateManifest? manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(bounded, JsonOptions, cancel)
                .ConfigureAwait(false);

            // The release name and the installer follow the platform the manifest is read for.
            string? latestText = _linux ? manifest?.LinuxLatestVersion : manifest?.LatestVersion;
            // Each platform uses only its own entries; a Linux build never falls back to the
            // general download link.
            string? downloadText = _linux ? manifest?.LinuxDownloadUrl : manifest?.DownloadUrl;

            // manifest is null when the body is the JSON literal null. A missing or malformed
            // version for this platform fails the whole check rather than guessing.
            if (manifest is null || !AppVersion.TryParse(latestText, out AppVersion latest))
            {
                return UpdateCheckResult.Failed(current.ToString());
            }

            // An equal version, and also an older one on the site, counts as up to date. The check
            // never offers a downgrade.
            if (!(latest > current))
            {
                return UpdateCheckResult.UpToDate(current.ToString());
            }

            // A download or notes link that is not absolute https becomes null. The result is
            // still UpdateAvailable, so callers must handle missing links. DownloadPage is a fixed
            // page to fall back to.
            return UpdateCheckResult.Available(
                current.ToString(),
                latest.ToString(),
                HttpsOrNull(downloadText),
                HttpsOrNull(manifest.ReleaseNotesUrl));
        }
        catch (Exception ex) when (ex is HttpRequestException
            or OperationCanceledException
            or JsonException
            or IOException
            or InvalidOperationException
            or NotSupportedException)
        {
            // A check that never answers is the tolerated outcome: Keen runs on. Only the kind of failure is logged.
            Serilog.Log.Information("Update check failed: {Kind}", ex.GetType().Name);
            return UpdateCheckResult.Failed(current.ToString());
        }
    }

    internal HttpMessageHandler Handler => _handler;

    /// <summary>
    /// The handler is owned here, not by the HttpClient made in RunAsync (disposeHandler: false).
    /// That lets several RunAsync calls share one connection pool, which is released only here.
    /// </summary>
    public void Dispose() => _handler.Dispose();

    internal static bool TryHttps(string? text, out Uri? uri)
    {
        // Relative addresses, http and every other scheme are refused. Null or empty text fails
        // Uri.TryCreate.
        return Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps;
    }

    private static string? HttpsOrNull(string? text)
    {
        return TryHttps(text, out _) ? text : null;
    }

    /// <summary>
    /// Caps a response body without asking the HTTP stack to cap it: the header can be absent or wrong, so the count is done
    /// here, where every byte is read.
    /// </summary>
    private sealed class BoundedStream : Stream
    {
        private Stream _inner;

        private long _limit;

        private long _read;

        public BoundedStream(Stream inner, long limit)
        {
            _inner = inner;
            _limit = limit;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        /// <summary>
        /// Position reports the bytes counted so far; it cannot be set.
        /// </summary>
        public override long Position { get => _read; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Count(_inner.Read(buffer, offset, count));

        public override int Read(Span<byte> buffer) => Count(_inner.Read(buffer));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
        {
            int bytes = await _inner.ReadAsync(buffer, cancel).ConfigureAwait(false);
            return Count(bytes);
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancel)
        {
            int bytes = await _inner.ReadAsync(buffer.AsMemory(offset, count), cancel).ConfigureAwait(false);
            return Count(bytes);
        }

        private int Count(int bytes)
        {
            _read += bytes;
            // The check runs after the bytes are counted, so a read that crosses the limit throws
            // even though it already filled the buffer. Exactly 65536 bytes pass; the 65537th
            // fails. The IOException is caught in RunAsync and reported as Failed.
            if (_read > _limit)
            {
                throw new IOException($"The update file is over {_limit} bytes.");
            }

            return bytes;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>
/// What the site says the newest Keen build is. Every field is optional in the document.
/// </summary>
internal sealed record UpdateManifest
{
    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; init; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; init; }

    [JsonPropertyName("releaseNotesUrl")]
    public string? ReleaseNotesUrl { get; init; }

    [JsonPropertyName("linuxLatestVersion")]
    public string? LinuxLatestVersion { get; init; }

    [JsonPropertyName("linuxDownloadUrl")]
    public string? LinuxDownloadUrl { get; init; }
}

/// <summary>
/// What a check reported. Failure is a value, not an exception.
/// </summary>
internal sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string CurrentVersion,
    string? LatestVersion = null,
    string? DownloadUrl = null,
    string? ReleaseNotesUrl = null)
{
    public static UpdateCheckResult UpToDate(string current) => new(UpdateCheckStatus.UpToDate, current);

    public static UpdateCheckResult Available(string current, string latest, string? download, string? notes) =>
        new(UpdateCheckStatus.UpdateAvailable, current, latest, download, notes);

    public static UpdateCheckResult Failed(string current) => new(UpdateCheckStatus.Failed, current);
}

/// <summary>
/// A release number of the <c>major.minor.patch</c> shape. Fewer parts are taken as ending at zero; a fourth part must be a
/// number and is not kept; anything else is refused rather than guessed at.
/// </summary>
internal readonly record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string[] parts = text.Trim().Split('.');

        if (parts.Length is < 1 or > 4
            || !Part(parts, 0, out int major)
            || !Part(parts, 1, out int minor)
            || !Part(parts, 2, out int patch)
            || parts.Length == 4 && !Part(parts, 3, out _))
        {
            return false;
        }

        version = new AppVersion(major, minor, patch);
        return true;
    }

    /// <summary>
    /// One part of the version. Missing parts are zero; only plain digits are accepted.
    /// </summary>
    private static bool Part(string[] parts, int index, out int value)
    {
        value = 0;
        // NumberStyles.None accepts digits only: "+1", "-1", " 1" and "" are refused, and so is a
        // value above int.MaxValue. An index past the end counts as zero, so "2.1" reads as 2.1.0.
        return index >= parts.Length || int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    public int CompareTo(AppVersion other)
    {
        if (Major != other.Major)
        {
            return Major.CompareTo(other.Major);
        }

        // Parts compare as numbers, not text, so 1.10.0 is newer than 1.9.5.
        return Minor != other.Minor ? Minor.CompareTo(other.Minor) : Patch.CompareTo(other.Patch);
    }

    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
