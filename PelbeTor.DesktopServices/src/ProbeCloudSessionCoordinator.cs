namespace PelbeTor.DesktopServices;

using System;
using System.Threading;
using System.Threading.Tasks;

#if PROBE_CLOUD_CLOCK_REPEAT // repeat; ProbeCloudApiClient.cs holds the copy in use
public interface IProbeCloudClock
{
    DateTimeOffset UtcNow { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken cancellation);
}
#endif

public interface IProbeCloudSessionStore
{
    ProbeCloudSession? Load();
    void Save(ProbeCloudSession session);
    void Forget();
}

public sealed class ProbeCloudSessionCoordinator
{
    private readonly ProbeCloudClient client;
    private readonly IProbeCloudSessionStore store;
    private readonly IProbeCloudClock clock;
    /// <summary>
    /// Allows one cloud operation at a time; BeginPairingAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public ProbeCloudSession? Session { get; private set; }
    public bool HasValidConnection => Session is not null && Session.ExpiresAtUtc > clock.UtcNow;

    public ProbeCloudSessionCoordinator(
        ProbeCloudClient client,
        IProbeCloudSessionStore store,
        IProbeCloudClock? clock = null
    )
    {
        this.client = client;
        this.store = store;
        this.clock = clock ?? new SystemProbeCloudClock();
        Session = store.Load();
        // A stored session that has already expired makes construction throw.
#if PROBE_CLOUD_VALIDATE_REQUIRE_UNEXPIRED // another version's parameter; ProbeCloudSession.Validate takes allowExpired
        Session?.Validate(this.clock.UtcNow, requireUnexpired: true);
#else
        Session?.Validate(this.clock.UtcNow, allowExpired: false);
#endif
    }

    public Task<ProbeCloudPairing> BeginPairingAsync(string deviceName, CancellationToken cancellation = default) =>
        client.BeginPairingAsync(deviceName, cancellation);

    public async Task<ProbeCloudSession> CompletePairingAsync(
        ProbeCloudPairing pairing,
        CancellationToken cancellation = default
    )
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var session = await client.CompletePairingAsync(pairing, cancellation).ConfigureAwait(false);
            // A cancellation that lands after the server has paired discards the new session
            // instead of saving it.
            cancellation.ThrowIfCancellationRequested();
            store.Save(session);
            Session = session;
            return session;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<ProbeCloudSyncResponse> RefreshAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var session = Session ?? throw new ProbeCloudException("researcher_reconnect", 401);
            // Expiry is not enforced here, so an expired session still reaches the server's
            // refresh call.
#if PROBE_CLOUD_VALIDATE_REQUIRE_UNEXPIRED
            session.Validate(clock.UtcNow, requireUnexpired: false);
#else
            session.Validate(clock.UtcNow, allowExpired: true);
#endif
            try
            {
                return await client.RefreshAsync(session, cancellation).ConfigureAwait(false);
            }
            catch (ProbeCloudException error) when (error.NeedsReconnect)
            {
                // A session the server rejects is removed from storage and memory so the user can
                // pair again; the error still reaches the caller.
                store.Forget();
                Session = null;
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Only an unexpired session is revoked on the server; an expired or absent one is just
            // dropped locally. A 401 or 403 means the server already rejects the session, so it is
            // still forgotten here.
            if (Session is { ExpiresAtUtc: var expiresAtUtc } && expiresAtUtc > clock.UtcNow)
            {
                try
                {
                    await client.DisconnectAsync(Session, cancellation).ConfigureAwait(false);
                }
                catch (ProbeCloudException error)
                    when (error.StatusCode is 401 or 403)
                {
                }
            }

            // Checked after the server call so a cancelled disconnect leaves the stored session in
            // place.
            cancellation.ThrowIfCancellationRequested();
            store.Forget();
            Session = null;
        }
        finally
        {
            gate.Release();
        }
    }

    public void ForgetLocalConnection()
    {
        // Wait(0) never blocks: if an async operation holds the gate, this fails at once with
        // status 0 rather than clearing the session under it.
        if (!gate.Wait(0))
        {
            throw new ProbeCloudException("cloud_operation_in_progress", 0);
        }

        try
        {
            store.Forget();
            Session = null;
        }
        finally
        {
            gate.Release();
        }
    }
}
