/*
 * Tests hand MpvBridge a JSON play request and capture the HTTP posts it makes to a local
 * listener. SyncServer queues each incoming request's method and path, Authorization header and
 * parsed body, and the tests pull them in order with timeouts. A missing post within a timeout
 * reads as null, which the tests use to assert silence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace EvtaRo.Tests;

/// <summary>Afspelen en voortgang via MpvBridge zoals MainWindow hem gebruikt, met de stand-in-speler
/// (stubs/mpv, clip van 60 s) en een listener op 127.0.0.1 als sync-server.</summary>
public class MpvBridgeTests
{
    [Fact]
    public void Play_SavesProgressWhilePlayingAndWhenMpvExits()
    {
        using var sync = new SyncServer();
        using var bridge = new MpvBridge();
        bridge.StartPolling();
        bridge.Play(Request(sync.Url, "series", "tok-1"));

        // The first post arrives during playback and the second when the player exits.
        var playing = sync.Next(TimeSpan.FromSeconds(10));
        var ended = sync.Next(TimeSpan.FromSeconds(15));

        foreach (var post in new[] { playing, ended })
        {
            Assert.NotNull(post);
            Assert.Equal("POST /api/account/sync/changes", post.Value.Request);
            Assert.Equal("Bearer tok-1", post.Value.Authorization);
            var change = Assert.Single(post.Value.Body.GetProperty("changes").EnumerateArray());
            // The id joins profileId, contentId, season and episode from the request: p1, c9, 2, 3
            // give watch-p1-c9-2-3.
            Assert.Equal("watch-p1-c9-2-3", change.GetProperty("id").GetString());
            Assert.Equal("watch.upsert", change.GetProperty("type").GetString());
            Assert.Equal(60, change.GetProperty("payload").GetProperty("durationSecs").GetInt64());
        }
        var first = playing!.Value.Body.GetProperty("changes")[0].GetProperty("payload");
        // Playback starts at startAt 52, so the in-play position can only have advanced by about a
        // second.
        Assert.InRange(first.GetProperty("positionSecs").GetInt64(), 52, 53);
        Assert.False(first.GetProperty("completed").GetBoolean());
        var last = ended!.Value.Body.GetProperty("changes")[0].GetProperty("payload");
        // At exit the position equals the 60 s duration and the entry is marked completed.
        Assert.Equal(60, last.GetProperty("positionSecs").GetInt64());
        Assert.True(last.GetProperty("completed").GetBoolean());
        // One quiet second after the exit post shows that nothing else follows.
        Assert.Null(sync.Next(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void Play_PostsNothingForLiveWithoutTokenOrWithoutUrl()
    {
        using var sync = new SyncServer();
        foreach (var request in new[]
        {
            Request(sync.Url, "live", "tok-1"),
            Request(sync.Url, "series", null),
            Request(sync.Url, "series", "tok-1", url: ""),
        })
        {
            // The listener is shared across cases, so a late post from one case would fail the
            // next case's wait.
            using var bridge = new MpvBridge();
            bridge.StartPolling();
            bridge.Play(request);
            Assert.Null(sync.Next(TimeSpan.FromSeconds(3.5)));
        }
    }

    private static string Request(string apiBase, string contentType, string? cloudToken, string url = "http://127.0.0.1/clip.mkv")
    {
        var request = new Dictionary<string, object>
        {
            ["url"] = url, ["startAt"] = 52, ["apiBase"] = apiBase, ["profileId"] = "p1", ["contentId"] = "c9",
            ["contentType"] = contentType, ["seasonNumber"] = 2, ["episodeNumber"] = 3,
        };
        // A null token leaves the key out of the JSON rather than writing it as null.
        if (cloudToken != null) request["cloudToken"] = cloudToken;
        return JsonSerializer.Serialize(request);
    }

    private sealed class SyncServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Hands results from the background Serve loop to the test thread.
        /// </summary>
        private readonly BlockingCollection<(string Request, string? Authorization, JsonElement Body)> _posts = new();

        public string Url { get; }

        public SyncServer()
        {
            // Port 0 makes the OS pick a free port, which is freed again so HttpListener can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                var ctx = await _listener.GetContextAsync();
                using var reader = new StreamReader(ctx.Request.InputStream);
                // The document is disposed after each iteration, so the body is cloned before it
                // is queued.
                using var body = JsonDocument.Parse(await reader.ReadToEndAsync());
                _posts.Add(($"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath}", ctx.Request.Headers["Authorization"], body.RootElement.Clone()));
                // Closing the response completes the client's request with the default status.
                ctx.Response.Close();
            }
        }

        public (string Request, string? Authorization, JsonElement Body)? Next(TimeSpan timeout) =>
            _posts.TryTake(out var post, timeout) ? post : null;

        public void Dispose() => _listener.Close();
    }
}
