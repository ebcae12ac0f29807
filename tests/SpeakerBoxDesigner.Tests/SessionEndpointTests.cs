/*
 * Runs the app in process through the shared AppFactory to test two API routes. Posts to
 * /api/session must store a real session under the returned id and refuse other bodies with error
 * codes. Calls to /api/usage-stats go straight to the test server with a chosen remote address, or
 * through a factory copy that has an access key set.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Tests;

public class SessionEndpointTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;
    public SessionEndpointTests(AppFactory factory) => _factory = factory;

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task SessionIsStoredAndNonSessionRefused()
    {
        var client = _factory.CreateClient();
        const string session = """{"StateVersion":27,"Projects":[]}""";
        var stored = await client.PostAsync("/api/session", Json(session));
        stored.EnsureSuccessStatusCode();
        string id = await stored.Content.ReadAsStringAsync();
        // The response body is the id, and SharedLinkService must load back exactly the posted
        // text.
        Assert.Equal(session, _factory.Services.GetRequiredService<SharedLinkService>().Load(id));

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/session", Json("""{"hello":1}"""))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/session", Json("not json"))).StatusCode);
        // About 10 MiB of padding must be refused with 413 rather than 400.
        var tooBig = "{\"StateVersion\":27,\"x\":\"" + new string('a', 10 * 1024 * 1024) + "\"}";
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await client.PostAsync("/api/session", Json(tooBig))).StatusCode);
    }

    [Fact]
    public async Task UsageStatsAnswerLoopbackWithoutKey()
    {
        // SendAsync lets the test set the connection's remote address: loopback is answered, and a
        // documentation-range address gets 403.
        var answer = await _factory.Server.SendAsync(c =>
        {
            c.Request.Method = "GET";
            c.Request.Path = "/api/usage-stats";
            c.Connection.RemoteIpAddress = IPAddress.Loopback;
        });
        Assert.Equal(200, answer.Response.StatusCode);
        var remote = await _factory.Server.SendAsync(c =>
        {
            c.Request.Method = "GET";
            c.Request.Path = "/api/usage-stats";
            c.Connection.RemoteIpAddress = IPAddress.Parse("203.0.113.5");
        });
        Assert.Equal(403, remote.Response.StatusCode);
    }

    [Fact]
    public async Task UsageStatsNeedTheKeyWhenOneIsSet()
    {
        // WithWebHostBuilder makes a separate factory holding the key, and disposing it leaves the
        // shared fixture without one.
        using var keyed = _factory.WithWebHostBuilder(b => b.UseSetting(UsageStatsAccess.ConfigurationKey, "k1"));
        var client = keyed.CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/usage-stats?key=wrong")).StatusCode);
        var ok = await client.GetAsync("/api/usage-stats?key=k1");
        ok.EnsureSuccessStatusCode();
        Assert.Contains("\"total\"", await ok.Content.ReadAsStringAsync());
    }
}
