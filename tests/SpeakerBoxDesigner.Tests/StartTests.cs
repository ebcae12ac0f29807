/*
 * Starts the app in two ways to check what it serves. The shared AppFactory host must render the
 * manual page with the Blazor script. A bare WebApplication on a test server gets only the desktop
 * endpoints mapped, to check that they need the token and refuse a file URL.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using SpeakerBoxDesigner.Desktop;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Tests;

public class StartTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;
    public StartTests(AppFactory factory) => _factory = factory;

    [Fact]
    public async Task ManualIsServed()
    {
        var response = await _factory.CreateClient().GetAsync("/manual");
        response.EnsureSuccessStatusCode();
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("manual-page", html);
        Assert.Contains("_framework/blazor.web.js", html);
    }

    [Fact]
    public async Task DesktopEndpointsNeedTheTokenAndRefuseNonWebUrls()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        await using var app = builder.Build();
        // With a token configured, requests that lack the X-Desktop-Token header get 404 rather
        // than 401.
        DesktopApp.MapEndpoints(app, new DesktopMode { Enabled = true, Token = "secret" });
        await app.StartAsync();
        var client = app.GetTestClient();

        var noToken = await client.PostAsync("/desktop/open-url", new StringContent("https://example.org"));
        Assert.Equal(HttpStatusCode.NotFound, noToken.StatusCode);
        var save = await client.PostAsync("/desktop/save?name=a.csv", new StringContent("x"));
        Assert.Equal(HttpStatusCode.NotFound, save.StatusCode);

        // Even with the right token, a file URL is refused as a bad request.
        var request = new HttpRequestMessage(HttpMethod.Post, "/desktop/open-url") { Content = new StringContent("file:///etc/passwd") };
        request.Headers.Add("X-Desktop-Token", "secret");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(request)).StatusCode);
    }
}
