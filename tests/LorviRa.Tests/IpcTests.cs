/*
 * Tests the agent's local HTTP interface itself: the shared-secret header check, 404 for unknown
 * routes, how a session posted by the desktop app is kept and reported, and how a stored
 * activation reads back through the activation, licence and binding routes. The harness's Get and
 * Post send the secret, which is why they pass while a bare HttpClient on the same URL gets 401.
 */
using System.Net;
using Xunit;

namespace LorviRa.Tests;

public sealed class IpcTests : AgentHarness
{
    [Fact]
    public async Task Health_needs_the_shared_secret_and_unknown_routes_are_404()
    {
        var (status, body) = await Get("/v1/health");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("ok").GetBoolean());

        // A client sending no X-Velteren-Agent-Token header, and one sending a wrong value, are
        // both refused with 401.
        using var anonymous = new HttpClient();
        var url = $"http://127.0.0.1:{Config.Port}/v1/health";
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(url)).StatusCode);
        using var wrong = new HttpRequestMessage(HttpMethod.Get, url);
        wrong.Headers.Add("X-Velteren-Agent-Token", "not-the-secret");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync(wrong)).StatusCode);

        // An authenticated request to an unregistered path gets 404 rather than 401.
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/v1/nothing-here")).Status);
    }

    [Fact]
    public async Task Session_from_the_desktop_app_shows_in_every_status()
    {
        // Before any session exists, a dashboard job fails with 500 and an error starting No
        // session.
        var (early, earlyBody) = await Post("/v1/refresh", new { });
        Assert.Equal(HttpStatusCode.InternalServerError, early);
        Assert.StartsWith("No session", earlyBody.GetProperty("error").GetString());

        // An access_token of only whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/v1/session", new { access_token = "  " })).Status);

        // A JSON null api_base_url falls back to the configured dashboard.
        var (ok, session) = await Post("/v1/session", new { access_token = "token-1", api_base_url = (string?)null, device_uuid = "someone-else" });
        // The agent keeps its own device UUID and ignores the one posted.
        Assert.Equal(HttpStatusCode.OK, ok);
        var uuid = session.GetProperty("device_uuid").GetString();
        Assert.NotEqual("someone-else", uuid);

        // The session shows in all three status routes: hasSession and apiBaseUrl in /v1/status,
        // has_session in /v1/agent/status, and the device UUID and has_token in /v1/device/status.
        var (_, status) = await Get("/v1/status");
        Assert.True(status.GetProperty("hasSession").GetBoolean());
        Assert.Equal(Config.ApiBaseUrl, status.GetProperty("apiBaseUrl").GetString());
        Assert.True((await Get("/v1/agent/status")).Body.GetProperty("has_session").GetBoolean());
        var (_, device) = await Get("/v1/device/status");
        Assert.Equal(uuid, device.GetProperty("device_uuid").GetString());
        Assert.True(device.GetProperty("has_token").GetBoolean());
    }

    [Fact]
    public async Task Refused_activations_show_in_activation_licence_and_binding()
    {
        // Posting to the store route with no body at all returns the error body_required.
        Assert.Equal("body_required", (await Post("/v1/activation/store")).Body.GetProperty("error").GetString());

        await Post("/v1/activation/store", new
        {
            license_id = "lic-1",
            installation_id = "inst-1",
            license_status = "REVOKED",
            employee = new { employee_code = "E-7", email = "e7@example.test" }
        });
        // A stored REVOKED licence counts as activated but not active. The same state appears in
        // licence status, and the stored employee object makes the binding report bound.
        var (_, activation) = await Get("/v1/activation/status");
        Assert.True(activation.GetProperty("activated").GetBoolean());
        Assert.False(activation.GetProperty("active").GetBoolean());
        Assert.Equal("REVOKED", activation.GetProperty("state").GetString());
        Assert.Equal("REVOKED", (await Get("/v1/license/status")).Body.GetProperty("state").GetString());
        var (_, binding) = await Get("/v1/employee/binding");
        Assert.True(binding.GetProperty("bound").GetBoolean());
        Assert.Equal("E-7", binding.GetProperty("employee").GetProperty("employee_code").GetString());

        // ACTIVE but last validated past its offline grace days is EXPIRED.
        await Post("/v1/activation/store", new
        {
            installation_id = "inst-1",
            license_status = "ACTIVE",
            last_validated_at = DateTime.UtcNow.AddDays(-30).ToString("o"),
            offline_grace_days = 7
        });
        // Local validation with last_validated_at 30 days ago and 7 grace days gives 30 > 7, so
        // the state is EXPIRED with offline_license set, and licence status follows it.
        var (_, local) = await Post("/v1/activation/validate-local", new { });
        Assert.False(local.GetProperty("active").GetBoolean());
        Assert.Equal("EXPIRED", local.GetProperty("state").GetString());
        Assert.True(local.GetProperty("offline_license").GetBoolean());
        Assert.Equal("EXPIRED", (await Get("/v1/license/status")).Body.GetProperty("state").GetString());
    }
}
