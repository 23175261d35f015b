/*
 * Tests installation access and cloud sessions against in-memory stores, a handler that answers
 * every request with one status, and a fixed clock. A registration the service refuses leaves
 * access closed and stores state without a lease. Registration without an accepted notice throws,
 * and stored state from another product stops the service at construction. An expired stored
 * session is rejected when the coordinator loads it. A refresh the service rejects forgets the
 * stored session.
 */
using System.Net;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopServices.Tests;

public sealed class AccessAndCloudTests
{
    /// <summary>
    /// One object serves both store interfaces. The session Load is implemented explicitly because
    /// it has the same signature as the installation Load.
    /// </summary>
    private sealed class MemoryStore : IInstallationStore, IProbeCloudSessionStore
    {
        public InstallationState? State;
        public ProbeCloudSession? Session;
        public bool Forgotten;
        public InstallationState? Load() => State;
        public void Save(InstallationState state) => State = state;
        ProbeCloudSession? IProbeCloudSessionStore.Load() => Session;
        public void Save(ProbeCloudSession session) => Session = session;
        /// <summary>
        /// Forget clears the session and records that it was called, so tests can check it.
        /// </summary>
        public void Forget() { Session = null; Forgotten = true; }
    }

    /// <summary>Answers every request with one status code, as a refusing service would.</summary>
    private sealed class Answer(HttpStatusCode code) : HttpMessageHandler
    {
        /// <summary>
        /// Calls counts requests so tests can confirm the service was actually contacted.
        /// </summary>
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(code)
            {
                Content = new StringContent("{\"error\":\"Credenciales rechazadas.\"}", System.Text.Encoding.UTF8, "application/json")
            });
        }
    }

    private sealed class FixedClock(DateTimeOffset now) : IProbeCloudClock
    {
        public DateTimeOffset UtcNow => now;
        /// <summary>
        /// Any delay the client asks for completes at once, so no test waits.
        /// </summary>
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellation) => Task.CompletedTask;
    }

    [Fact]
    public async Task AccessRefusedByTheServiceLeavesTheCopyClosed()
    {
        var store = new MemoryStore();
        var refusing = new Answer(HttpStatusCode.Forbidden);
        using var service = new InstallationService("legacy", "1.0", "linux", store, refusing);

        // Before registration, access is not allowed and the status is "unregistered".
        var fresh = service.CurrentAccess();
        Assert.False(fresh.Allowed);
        Assert.Equal("unregistered", fresh.Status);

        // A Forbidden answer maps to status "credentials" and outcome RejectedCredentials. State
        // is saved, but it carries no lease.
        var decision = await service.RegisterAsync("Lab 1", noticeAccepted: true);
        Assert.True(refusing.Calls > 0);
        Assert.False(decision.Allowed);
        Assert.Equal("credentials", decision.Status);
        Assert.Equal(AccessCheckOutcome.RejectedCredentials, service.LastAccessCheckOutcome);
        Assert.NotNull(store.State);
        Assert.Null(store.State!.Lease);
    }

    [Fact]
    public async Task RegistrationNeedsTheNoticeAndAStoredIdentityOfAnotherProductIsRefused()
    {
        var store = new MemoryStore();
        using (var service = new InstallationService("legacy", "1.0", "linux", store, new Answer(HttpStatusCode.Forbidden)))
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.RegisterAsync("Lab", noticeAccepted: false));

        // State stored for the product "prime" makes the constructor of a "legacy" service throw
        // InvalidDataException.
        store.State = new InstallationState { Product = "prime" };
        var error = Assert.Throws<InvalidDataException>(() =>
            new InstallationService("legacy", "1.0", "linux", store, new Answer(HttpStatusCode.Forbidden)));
        Assert.Contains("no corresponde a este producto", error.Message);
    }

    [Fact]
    public async Task CloudSessionExpiryIsCheckedOnLoadAndARejectedSessionIsForgotten()
    {
        var now = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
        // Builds a session with a 64-character token, a 32-character user id and the given expiry.
        ProbeCloudSession Session(DateTimeOffset expires) => new()
        {
            AccessToken = new string('a', 64),
            ExpiresAtUtc = expires,
            User = new ProbeCloudUser(new string('b', 32), "user@lab.test", "User")
        };
        var clock = new FixedClock(now);

        var expiredStore = new MemoryStore { Session = Session(now.AddMinutes(-1)) };
        using (var client = new ProbeCloudClient(new HttpClient(new Answer(HttpStatusCode.Unauthorized)), clock))
        {
            // A session that expired a minute before the fixed clock's time is rejected when the
            // coordinator is constructed, and the error asks for a reconnect.
            var expired = Assert.Throws<ProbeCloudException>(() => new ProbeCloudSessionCoordinator(client, expiredStore, clock));
            Assert.True(expired.NeedsReconnect);
        }

        var store = new MemoryStore { Session = Session(now.AddHours(1)) };
        var rejecting = new Answer(HttpStatusCode.Unauthorized);
        using var rejectingClient = new ProbeCloudClient(new HttpClient(rejecting), clock);
        // A session that expires an hour ahead loads and counts as a valid connection.
        var coordinator = new ProbeCloudSessionCoordinator(rejectingClient, store, clock);
        Assert.True(coordinator.HasValidConnection);
        // A refresh answered with Unauthorized throws an error that needs a reconnect. It also
        // makes the store forget the session and leaves the coordinator with no session.
        var error = await Assert.ThrowsAsync<ProbeCloudException>(() => coordinator.RefreshAsync());
        Assert.True(error.NeedsReconnect);
        Assert.True(rejecting.Calls > 0);
        Assert.True(store.Forgotten);
        Assert.Null(coordinator.Session);
    }
}
