/*
 * Starts an HttpListener on a free loopback port that answers one chat-completions request, and
 * asks Ralvino a question through it. It then checks the request path, the model name, the user
 * message and the returned text. Default assistant settings give an answer that is not generated.
 * A non-loopback endpoint and a blank question are refused with ArgumentException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

public class RalvinoClientTests
{
    [Fact]
    public async Task AsksLoopbackChatCompletionsServerAndRefusesRemoteEndpoint()
    {
        // The free port comes from binding a TcpListener to port 0, reading the port the OS
        // assigned, and stopping the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string? path = null; JsonDocument? body = null;
        // The server task serves exactly one request. It records the path and the parsed body for
        // the assertions after the await.
        var server = Task.Run(async () =>
        {
            var call = await listener.GetContextAsync();
            path = call.Request.Url!.AbsolutePath;
            using (var reader = new StreamReader(call.Request.InputStream)) body = JsonDocument.Parse(await reader.ReadToEndAsync());
            var reply = Encoding.UTF8.GetBytes("""{"id":"x","object":"chat.completion","model":"stand-in","choices":[{"index":0,"message":{"role":"assistant","content":"D = 0.55 según los hechos."},"finish_reason":"stop"}]}""");
            call.Response.ContentType = "application/json";
            await call.Response.OutputStream.WriteAsync(reply);
            call.Response.Close();
        });

        var study = PrimeImport.Demo();
        var fit = Signals.Fit(study, 7.15, 0.02, new CalibrationSettings());
        var context = Ralvino.Context(study, null, Signals.PeakAt(Signals.Detect(study), 7.15), fit, "", 7.15);
        // The endpoint ends at /v1, and the request is expected to arrive at /v1/chat/completions.
        var settings = new AssistantSettings { Provider = "openai", Model = "stand-in-model", Endpoint = $"http://127.0.0.1:{port}/v1" };
        using var http = new HttpClient();
        // The question is padded with spaces; the user message must contain the trimmed text.
        var answer = await Ralvino.AskAsync(context, "  ¿Qué D tiene la señal?  ", settings, http, CancellationToken.None);
        await server;

        Assert.Equal("D = 0.55 según los hechos.", answer.Text);
        Assert.True(answer.Generated);
        Assert.Equal("/v1/chat/completions", path);
        Assert.Equal("stand-in-model", body!.RootElement.GetProperty("model").GetString());
        // The second message in the request must carry both the question and the context's
        // numerical facts.
        var user = body.RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!;
        Assert.Contains("¿Qué D tiene la señal?", user);
        Assert.Contains(context.NumericalFacts, user);

        // With default settings the answer reports Generated as false; the single-request server
        // has already been awaited.
        var rules = await Ralvino.AskAsync(context, "D?", new AssistantSettings(), http, CancellationToken.None);
        Assert.False(rules.Generated);

        var remote = new AssistantSettings { Provider = "openai", Endpoint = "http://example.com/v1/" };
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => Ralvino.AskAsync(context, "D?", remote, http, CancellationToken.None));
        Assert.Contains("sólo consulta un servidor de modelos en este equipo", refused.Message);
        Assert.Throws<ArgumentException>(() => Ralvino.ValidateQuestion("   "));
    }
}
