using System.Net;

namespace MiroRio.Tests;

/// <summary>An <see cref="HttpMessageHandler"/> that answers every request with one status and body,
/// or throws, and keeps the requests it saw.</summary>
internal sealed class FakeHttp(HttpStatusCode status, string body = "{}", Exception? failure = null) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string> Bodies { get; } = [];

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct));
        if (failure is not null) throw failure;
        return new HttpResponseMessage(status) { Content = new StringContent(body) };
    }
}
