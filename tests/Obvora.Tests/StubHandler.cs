/*
 * Answers every HTTP request in process with the given function and records each request, in
 * order, so a test can check what was sent.
 */
namespace Obvora.Tests;

/// <summary>An in-process HTTP answerer: each request goes to <c>respond</c>.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(respond(request));
    }
}
