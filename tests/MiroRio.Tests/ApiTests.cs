using System.Net;
using MiroRio.Core.Api;

namespace MiroRio.Tests;

public sealed class ApiTests
{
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
}
