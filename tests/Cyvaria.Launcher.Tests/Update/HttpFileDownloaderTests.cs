/*
 * Tests the file downloader against the in-memory server. A correct file must land at its
 * destination in both addressing modes. A body with the wrong hash or an oversized body must be
 * refused. Failed or dropped connections must be retried, and a partial download must resume with
 * a Range request. Each test builds its downloader through one helper, resolves the source address
 * for the same manifest path, and then inspects the server's request log or the files on disk.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Tests.Update;

public sealed class HttpFileDownloaderTests : IDisposable
{
    /// <summary>
    /// The expected body: its hash and length go into every request, so any served bytes other than
    /// these must fail verification.
    /// </summary>
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("the client file, version two");
    private readonly TempDirectory _temp = new();
    private readonly FakeUpdateServer _server = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Only the fake host is allowed, the free-space floor is zero and the retry delay is zero; the
    /// last argument is a delay function that completes at once, so retry tests take no time.
    /// </summary>
    private HttpFileDownloader Downloader(UpdateDownloadAddressing addressing = UpdateDownloadAddressing.Flat) =>
        new(new UpdateDownloadOptions
        {
            BaseUri = FakeUpdateServer.BaseUri,
            AllowedHosts = [FakeUpdateServer.Host],
            Addressing = addressing,
            MinimumFreeSpaceBytes = 0,
            RetryBaseDelay = TimeSpan.Zero
        }, _server, (_, _) => Task.CompletedTask);

    /// <summary>
    /// Creates the destination folder first; the resolved source address is what the server sees,
    /// and the Theory below checks its path prefix.
    /// </summary>
    private Task<UpdateFileDownloadResult> DownloadAsync(HttpFileDownloader downloader, string sha256, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Uri source = downloader.ResolveSourceUri("bin/game.dll", sha256);
        return downloader.DownloadAsync(new UpdateFileDownloadRequest("bin/game.dll", source, sha256, Content.Length, destination));
    }

    [Theory]
    [InlineData(UpdateDownloadAddressing.Flat, "/client/bin/game.dll")]
    [InlineData(UpdateDownloadAddressing.ContentAddressed, "/client/blobs/")]
    public async Task DownloadAsync_WritesTheVerifiedFileInEitherAddressingMode(UpdateDownloadAddressing addressing, string requested)
    {
        // Publish serves the file both at its path and under its blob hash path, so either mode
        // finds it; the "{}" manifest body is never requested here.
        _server.Publish("{}", new Dictionary<string, byte[]> { ["bin/game.dll"] = Content });
        string destination = _temp.Combine("staging", "bin", "game.dll");
        using HttpFileDownloader downloader = Downloader(addressing);

        UpdateFileDownloadResult result = await DownloadAsync(downloader, TestManifests.Sha256(Content), destination);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(Content, File.ReadAllBytes(destination));
        // Exactly one request is expected, and its path shows which addressing mode was used.
        Assert.StartsWith(requested, Assert.Single(_server.Requests));
    }

    [Fact]
    public async Task DownloadAsync_RefusesAFileWithAnotherHashOrSize()
    {
        // Same 28-byte length as Content but different bytes, so only the hash check can catch it.
        _server.Serve("/client/bin/game.dll", Encoding.UTF8.GetBytes("the client file, version 666"));
        string destination = _temp.Combine("staging", "game.dll");
        using HttpFileDownloader downloader = Downloader();

        UpdateFileDownloadResult result = await DownloadAsync(downloader, TestManifests.Sha256(Content), destination);

        Assert.Equal(UpdateFileDownloadStatus.ChecksumMismatch, result.Status);
        // A refusal must leave nothing in staging, not even a partial file.
        Assert.Empty(Directory.GetFiles(_temp.Combine("staging")));

        _server.Serve("/client/bin/game.dll", _ =>
        {
            HttpResponseMessage response = new(HttpStatusCode.OK) { Content = new ByteArrayContent([.. Content, .. Content]) };
            // With no Content-Length the oversize can only be seen while streaming; the doubled
            // body is 56 bytes against a declared 28, and the expected attempt count of 1 shows
            // this refusal is not retried.
            response.Content.Headers.ContentLength = null;
            return response;
        });
        result = await DownloadAsync(downloader, TestManifests.Sha256(Content), destination);
        Assert.Equal((UpdateFileDownloadStatus.ResponseTooLarge, 1), (result.Status, result.Attempts));
    }

    [Fact]
    public async Task DownloadAsync_RetriesAConnectionThatFailsOrDrops()
    {
        int calls = 0;
        // Call 1 throws like a refused connection, call 2 sends four bytes and then resets, and
        // call 3 serves the whole file; success after exactly three calls shows both failure kinds
        // are retried.
        _server.Serve("/client/bin/game.dll", _ => ++calls switch
        {
            1 => throw new HttpRequestException("Connection refused (updates.cyvaria.test:443)"),
            2 => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new DroppedConnectionStream(Content[..4])) },
            _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Content) }
        });
        string destination = _temp.Combine("staging", "game.dll");
        using HttpFileDownloader downloader = Downloader();

        UpdateFileDownloadResult result = await DownloadAsync(downloader, TestManifests.Sha256(Content), destination);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(Content, File.ReadAllBytes(destination));
        Assert.Equal(3, calls);
    }

    [Fact]
    public async Task DownloadAsync_ResumesAPartialFileWithTheSameETag()
    {
        // Content is 28 bytes, so half is 14. The first response carries bytes 0–13 with ETag
        // "v2". The resume request must ask from byte 14, and it receives a 206 with Content-Range
        // 14-27/28.
        int half = Content.Length / 2;
        List<RangeHeaderValue?> ranges = [];
        _server.Serve("/client/bin/game.dll", request =>
        {
            ranges.Add(request.Headers.Range);
            bool resumed = request.Headers.Range is not null;
            HttpResponseMessage response = new(resumed ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(resumed ? Content[half..] : Content[..half])
            };
            response.Headers.ETag = new EntityTagHeaderValue("\"v2\"");
            if (resumed)
            {
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(half, Content.Length - 1, Content.Length);
            }

            return response;
        });
        string destination = _temp.Combine("staging", "game.dll");
        using HttpFileDownloader downloader = Downloader();

        UpdateFileDownloadResult result = await DownloadAsync(downloader, TestManifests.Sha256(Content), destination);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(Content, File.ReadAllBytes(destination));
        // ranges[0] is the initial request with no Range header; ranges[1] is the resume request.
        Assert.Equal(half, ranges[1]!.Ranges.Single().From);
    }
}
