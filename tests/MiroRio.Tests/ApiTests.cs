/*
 * Checks the API client, sign-in, token storage and OpenRouter helpers against canned HTTP
 * answers. Each test builds a FakeHttp from one status code, plus an optional body or thrown
 * failure, wraps its HttpClient, then asserts the parsed result and the traffic recorded in
 * Requests or Bodies. Session is the shared fixture that is saved, restored and round-tripped.
 * Parsing tests pin edge cases of query strings, callback URIs, stored blobs and camp ordering
 * with literal inputs.
 */
using System.Net;
using MiroRio.Core.Api;
using MiroRio.Services;

namespace MiroRio.Tests;

public sealed class ApiTests
{
    private static readonly AuthSession Session = new("tok-1", new UserProfile("club-001", "王小明", "xm@example.com"));

    /// <summary>
    /// Each call makes a fresh client over the caller's own FakeHttp, so Requests holds only that
    /// client's traffic and Single() can count calls.
    /// </summary>
    private static ClubApiClient Client(FakeHttp http) => new(http.Client(), new ClubApiOptions(new Uri("http://127.0.0.1:5080")));

    [Fact]
    public async Task A_stored_session_is_restored_and_proven_a_revoked_one_cleared()
    {
        var store = new InMemoryTokenStore();
        await store.SaveAsync(StoredSession.Serialize(Session));
        var valid = new FakeHttp(HttpStatusCode.OK);
        var api = Client(valid);
        var auth = new WebViewAuthService(api, store, () => null);

        Assert.Equal(Session, await auth.TryRestoreAsync());
        Assert.Equal(Session, auth.Current);
        Assert.Equal("tok-1", api.BearerToken);
        // Single() also limits restore to exactly one request: the profile call that proves the
        // stored token.
        Assert.Equal("Bearer tok-1", valid.Requests.Single().Headers.Authorization?.ToString());
        Assert.EndsWith("/api/client/profile", valid.Requests.Single().RequestUri!.AbsolutePath);

        // This is a second service over the same store, and its profile check answers 401. Restore
        // must return null and also delete the stored blob, which the next assertion checks.
        var revoked = new WebViewAuthService(Client(new FakeHttp(HttpStatusCode.Unauthorized)), store, () => null);
        Assert.Null(await revoked.TryRestoreAsync());
        Assert.Null(await store.LoadAsync());
        Assert.Null(await revoked.TryRestoreAsync()); // nothing stored
    }

    [Fact]
    public async Task Token_check_revokes_only_on_401_or_403()
    {
        // A refusal marks the token invalid (403 here, 401 in the restore test). A 500 or a thrown
        // HttpRequestException keeps it valid, so a server fault or being offline does not sign
        // the user out.
        Assert.False(await Client(new FakeHttp(HttpStatusCode.Forbidden)).IsTokenValidAsync("t"));
        Assert.True(await Client(new FakeHttp(HttpStatusCode.InternalServerError)).IsTokenValidAsync("t"));
        Assert.True(await Client(new FakeHttp(HttpStatusCode.OK, failure: new HttpRequestException("offline"))).IsTokenValidAsync("t"));
    }

    [Fact]
    public async Task Events_are_read_from_a_bare_array_or_a_data_envelope_with_the_bearer()
    {
        var bare = new FakeHttp(HttpStatusCode.OK, """[{"id":1,"name":"A","start_date":"2027-01-25T09:00:00+08:00","location":"新竹"}]""");
        var api = Client(bare);
        api.BearerToken = "tok";
        var events = await api.GetEventsAsync();
        Assert.Equal(new CampEvent(1, "A", DateTimeOffset.Parse("2027-01-25T09:00:00+08:00"), null, "新竹"), events.Single());
        Assert.Equal("Bearer tok", bare.Requests.Single().Headers.Authorization?.ToString());

        var setup = await Client(new FakeHttp(HttpStatusCode.OK, """
            {"data":[{"id":2,"name":"B","configuration_hash":"h","steps":[{"id":"git","required":true,"position":2},{"id":"python","required":false,"position":1}]}],"links":{}}
            """)).GetSetupEventsAsync();
        var plan = setup.Single().Plan;
        Assert.Equal((2, "h"), (plan.EventId, plan.ConfigurationHash));
        // Steps are ordered by position, not array order: python at position 1 comes before git at
        // position 2.
        Assert.Equal(["python", "git"], plan.OrderedStepIds);
        Assert.True(plan.IsRequired("git"));
        Assert.False(plan.IsRequired("python"));
        Assert.False(plan.IsRequired("vscode"));
        // An object without a data member yields an empty list. A 401 on the events call, unlike
        // in IsTokenValidAsync, surfaces as HttpRequestException.
        Assert.Empty(await Client(new FakeHttp(HttpStatusCode.OK, """{"items":[]}""")).GetEventsAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => Client(new FakeHttp(HttpStatusCode.Unauthorized)).GetEventsAsync());
    }

    /// <summary>
    /// Each of these yields null rather than an exception: text that is not JSON, an unknown v of
    /// 2, a v 1 blob missing email, and the empty string.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{"v":2,"token":"t","club_id":"c","name":"n","email":"e"}""")]
    [InlineData("""{"v":1,"token":"t","club_id":"c","name":"n"}""")]
    [InlineData("")]
    public void A_stored_blob_that_cannot_be_trusted_is_dropped(string blob) => Assert.Null(StoredSession.Deserialize(blob));

    [Fact]
    public async Task A_keychain_that_refuses_the_session_fails_the_save()
    {
        using var ops = new FakeOps();
        // FakeOps matches answers by the whole command line, so this string must equal what
        // KeychainTokenStore runs. It calls security add-generic-password with service mirorio,
        // account api-token, the blob as password, and -U to update an existing item.
        var command = "security add-generic-password -s mirorio -a api-token -w blob -U";
        ops.Answers[command] = FakeOps.Fail("User interaction is not allowed.");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new KeychainTokenStore(ops).SaveAsync("blob"));
        Assert.EndsWith("User interaction is not allowed.", refused.Message);

        ops.Answers[command] = FakeOps.Ok("");
        await new KeychainTokenStore(ops).SaveAsync("blob");
    }

    [Fact]
    public void Stored_session_round_trips() => Assert.Equal(Session, StoredSession.Deserialize(StoredSession.Serialize(Session)));

    [Fact]
    public void Query_keeps_first_occurrence_reads_plus_as_space_and_skips_nameless_segments()
    {
        // Trace: =orphan has no name and is dropped. Name=a+b%21 gives "a b!" with plus read as
        // space. name=second repeats Name under case-insensitive lookup, so the first value stays.
        // flag has no = and is not counted. e=%2B decodes to a literal plus. That leaves two
        // entries.
        var query = UriQuery.Parse(new Uri("pelnolin://callback?=orphan&Name=a+b%21&name=second&flag&e=%2B"));
        Assert.Equal("a b!", query["NAME"]);
        Assert.Equal("+", query["e"]);
        Assert.Equal(2, query.Count);
    }

    [Fact]
    public void Pelnolin_callback_is_accepted_in_both_spellings_and_refused_when_incomplete()
    {
        const string fields = "token=t1&club_id=c1&name=%E7%8E%8B&email=a%40b.c";
        Assert.Equal(new AuthSession("t1", new UserProfile("c1", "王", "a@b.c")), PelnolinAuth.TryParseCallback(new Uri("pelnolin://callback?" + fields)));
        Assert.NotNull(PelnolinAuth.TryParseCallback(new Uri("pelnolin:///callback?" + fields)));
        Assert.Null(PelnolinAuth.TryParseCallback(new Uri("pelnolin://callback?token=t1&club_id=c1&name=n")));
        Assert.Null(PelnolinAuth.TryParseCallback(new Uri("https://example.com/page?" + fields.Replace("club_id", "club"))));
        Assert.Equal("http://127.0.0.1:5080/auth/pelnolin?redirect_uri=pelnolin%3A%2F%2Fcallback%2F&html=1",
            PelnolinAuth.BuildAuthorizeUri(new Uri("http://127.0.0.1:5080")).ToString());
    }

    [Fact]
    public void OpenRouter_pkce_challenge_is_S256_and_the_code_comes_only_from_its_scheme()
    {
        // S256 is the unpadded base64url SHA-256 of the verifier; this pins that output for one
        // fixed verifier.
        Assert.Equal("vUa9i8JQvImwGbV552hXCtg4QUzFCWJxt1W01zYvgU4", OpenRouterOAuth.ComputeCodeChallenge("dBjftJeZ4CVP-mJ92K9W2JH3Cd0KZyY_p_O6j1wkyO0"));
        Assert.Equal("abc", OpenRouterOAuth.TryParseCode(new Uri("pelnolin-openrouter://callback?code=abc")));
        Assert.Null(OpenRouterOAuth.TryParseCode(new Uri("https://openrouter.ai/callback?code=abc")));
        var request = OpenRouterOAuth.BuildAuthorizeRequest();
        // The authorize URI must carry the challenge of the very verifier the request returns, so
        // the later exchange can prove it.
        Assert.Contains("code_challenge=" + OpenRouterOAuth.ComputeCodeChallenge(request.CodeVerifier), request.AuthorizeUri.Query);
    }

    [Fact]
    public void Upcoming_camps_come_soonest_first_else_the_most_recent_past_ones()
    {
        var now = new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero);
        CampEvent Camp(int id, int days, int? length = 2) =>
            new(id, $"c{id}", now.AddDays(days), length is null ? null : now.AddDays(days + length.Value), "");

        var running = Camp(1, -1, 3);
        // Trace: camp 1 started a day ago and ends in two, so it still counts and leads by start.
        // Camp 3 starts in 5 days and camp 2 in 60. Camp 9 ended 28 days ago and is dropped while
        // upcoming camps exist.
        Assert.Equal([1, 3, 2], CampEventSelection.Upcoming([Camp(2, 60), Camp(9, -30), running, Camp(3, 5)], now).Select(c => c.Id));
        // With only past camps, the most recent come first (8 at -10, 9 at -30, 7 at -90), and
        // limit 2 cuts camp 7.
        Assert.Equal([8, 9], CampEventSelection.Upcoming([Camp(9, -30), Camp(7, -90), Camp(8, -10)], now, limit: 2).Select(c => c.Id));
    }

    [Fact]
    public async Task OpenRouter_code_exchange_returns_the_key_or_the_failure_detail()
    {
        var ok = new FakeHttp(HttpStatusCode.OK, """{"key":"sk-or-v1-exchanged"}""");
        var exchanged = await new OpenRouterApi(ok.Client()).ExchangeCodeAsync("the-code", "the-verifier");

        Assert.Equal(new OAuthExchangeResult(true, "sk-or-v1-exchanged"), exchanged);
        Assert.Contains("\"code_verifier\":\"the-verifier\"", ok.Bodies.Single());

        var refused = await new OpenRouterApi(new FakeHttp(HttpStatusCode.Forbidden).Client()).ExchangeCodeAsync("c", "v");
        Assert.False(refused.Success);
        Assert.Null(refused.Key);
        Assert.Contains("403", refused.Detail);
    }

    [Fact]
    public async Task OpenRouter_key_validation_maps_refusal_quota_and_network_failure()
    {
        Assert.True((await new OpenRouterApi(new FakeHttp(HttpStatusCode.OK).Client()).ValidateKeyAsync("k")).IsValid);
        // A 403 is reported under ErrorCode 401, while 429 keeps its own code. A thrown
        // HttpRequestException becomes network.
        Assert.Equal("401", (await new OpenRouterApi(new FakeHttp(HttpStatusCode.Forbidden).Client()).ValidateKeyAsync("k")).ErrorCode);
        Assert.Equal("429", (await new OpenRouterApi(new FakeHttp(HttpStatusCode.TooManyRequests).Client()).ValidateKeyAsync("k")).ErrorCode);
        Assert.Equal("network", (await new OpenRouterApi(new FakeHttp(0, failure: new HttpRequestException("x")).Client()).ValidateKeyAsync("k")).ErrorCode);
    }
}
