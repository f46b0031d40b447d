/*
 * Tests UpdateCheck against a fake HTTP handler. Each test builds a Site that answers with a fixed
 * status and JSON body, hands it to UpdateCheck with the manifest address and a current version,
 * runs the check and asserts the resulting status.
 */
using CalraRix.Keen.Desktop;
using System.Net;
using System.Text;

namespace Keen.Tests;

public sealed class UpdateCheckTests
{
    /// <summary>Answers every request with this status and body.</summary>
    private sealed class Site(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// The address of the last request, null until one is sent, so a test can confirm the check
        /// asked for the manifest address.
        /// </summary>
        public Uri? Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// With current version 1.9.0, "1.10.0" must count as newer, so versions compare by number
    /// rather than as text. "1.9" must equal 1.9.0, "1.8.7" is older, and the unreadable "1.x"
    /// fails. The key is written "LinuxLatestVersion", yet it is still expected to be read.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "UpdateAvailable")]
    [InlineData("1.9", "UpToDate")]
    [InlineData("1.8.7", "UpToDate")]
    [InlineData("1.x", "Failed")]
    public async Task The_manifest_decides_the_answer(string linuxVersion, string status)
    {
        // The general entries say 9.9.9; a Linux build reads only the Linux ones.
        var site = new Site(HttpStatusCode.OK,
            $$"""{"latestVersion":"9.9.9","LinuxLatestVersion":"{{linuxVersion}}","linuxDownloadUrl":"https://updates.example/linux.html","releaseNotesUrl":"http://updates.example/notes.html"}""");
        using var check = new UpdateCheck(site, UpdateCheck.ManifestAddress, "1.9.0", linux: true);

        var result = await check.RunAsync(TestContext.Current.CancellationToken);

        Assert.Equal(new Uri(UpdateCheck.ManifestAddress), site.Asked);
        Assert.Equal(status, result.Status.ToString());
        Assert.Equal("1.9.0", result.CurrentVersion);
        if (status == "UpdateAvailable")
        {
            Assert.Equal("1.10.0", result.LatestVersion);
            Assert.Equal("https://updates.example/linux.html", result.DownloadUrl);
            // A link that is not https is dropped.
            Assert.Null(result.ReleaseNotesUrl);
        }
    }

    /// <summary>
    /// Bad JSON, a JSON null and a 404 response all fail, even when the 404 body holds a newer
    /// version.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "{not json")]
    [InlineData(HttpStatusCode.OK, "null")]
    [InlineData(HttpStatusCode.NotFound, """{"linuxLatestVersion":"2.0.0"}""")]
    public async Task A_broken_answer_is_a_failed_check(HttpStatusCode code, string body)
    {
        using var check = new UpdateCheck(new Site(code, body), UpdateCheck.ManifestAddress, "1.0.0", linux: true);
        Assert.Equal("Failed", (await check.RunAsync(TestContext.Current.CancellationToken)).Status.ToString());
    }
}
