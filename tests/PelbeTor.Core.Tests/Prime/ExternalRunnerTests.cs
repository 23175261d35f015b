/*
 * Calls ExternalRunner.RemoteAsync against a local HttpListener that answers two requests. The
 * first answer echoes the request's own id and the second names another request. A call without
 * consent, or to another host, fails with its own exception type. The first consented local call
 * returns the weights, and the second is rejected because its answer belongs to another request.
 * Awaiting the server task at the end waits for both answers to have been sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

public class ExternalRunnerTests
{
    [Fact]
    public async Task RemoteInversionIsSentOnlyWithConsentAndItsAnswerIsChecked()
    {
        var request = new InversionRequest { B = [1e9, 2e9, 3e9], D = [1e-10, 1e-9], Ppm = [1.0, 2.0], Signals = [[3, 2], [2, 1], [1, 0.5]] };
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        // Binding a TcpListener to port 0 lets the system pick a free port, which is released
        // again so HttpListener can claim it.
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var server = Task.Run(async () =>
        {
            for (int call = 0; call < 2; call++)
            {
                var context = await listener.GetContextAsync();
                using var document = JsonDocument.Parse(context.Request.InputStream);
                // On the second call the answer carries an id different from the request's.
                var id = call == 0 ? document.RootElement.GetProperty("id").GetString() : "another-request";
                var body = Encoding.UTF8.GetBytes($$"""{"schema":"prime.inversion-response.v1","requestId":"{{id}}","algorithmVersion":"stand-in 1","converged":true,"weights":[[0.5,0.5],[0.2,0.8]]}""");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        using var http = new HttpClient();
        var endpoint = new Uri($"http://127.0.0.1:{port}/invert");
        await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalRunner.RemoteAsync(http, endpoint, request, false, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => ExternalRunner.RemoteAsync(http, new Uri("http://example.com/invert"), request, true, CancellationToken.None));
        var response = await ExternalRunner.RemoteAsync(http, endpoint, request, true, CancellationToken.None);
        Assert.Equal("stand-in 1", response.AlgorithmVersion);
        Assert.Equal(0.8, response.Weights[1][1]);
        var foreign = await Assert.ThrowsAsync<InvalidDataException>(() => ExternalRunner.RemoteAsync(http, endpoint, request, true, CancellationToken.None));
        Assert.Equal("The response belongs to another request.", foreign.Message);
        await server;
    }
}
