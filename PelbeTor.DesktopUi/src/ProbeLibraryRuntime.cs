/*
 * Presents the cloud probe library to the desktop UI as one immutable view snapshot, swapped with
 * volatile reads and writes. The public properties check that snapshot against the live session
 * every time they are read, so data cached for another account is not handed out. Synchronization
 * runs one call at a time: it refreshes the connection, checks that the account still matches,
 * merges the library into the local cache and then publishes an online snapshot. On failure it
 * downgrades the snapshot and rethrows. Session reads go through a wrapper that turns an
 * unreadable stored session into no session.
 */
using System.Net.Http;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;
public sealed class ProbeLibraryRuntime:IDisposable{
private sealed record ViewState(string? AccountId,ProbeCloudCacheDocument? Cache,ProbeCloudRequests Requests,bool Online,string Status);
static readonly Lazy<ProbeLibraryRuntime> shared=new(()=>new ProbeLibraryRuntime());public static ProbeLibraryRuntime Shared=>shared.Value;
/// <summary>
/// The gate allows only one SynchronizeAsync at a time.
/// </summary>
static readonly ProbeCloudRequests EmptyRequests=new(Array.Empty<ProbeCloudRequest>(),Array.Empty<ProbeCloudRequest>(),Array.Empty<ProbeCloudRequest>());ViewState state=new(null,null,EmptyRequests,false,"local");readonly SemaphoreSlim gate=new(1,1);
public ProbeCloudClient Client{get;}public ProbeCloudSessionCoordinator Connection{get;}public ProbeCloudCacheStore Store{get;}
/// <summary>
/// If reading the stored session has failed by the end of construction, the state becomes
/// session-invalid in place of the state LoadAccountCache set.
/// </summary>
public ProbeLibraryRuntime(ProbeCloudClient? client=null,IProbeCloudSessionStore? sessionStore=null,ProbeCloudCacheStore? cacheStore=null,IProbeCloudClock? clock=null){var stable=new SafeStore(sessionStore??new ProtectedProbeCloudStore());Client=client??new ProbeCloudClient(null,clock);Connection=new ProbeCloudSessionCoordinator(Client,stable,clock);Store=cacheStore??new ProbeCloudCacheStore();LoadAccountCache();if(stable.ReadFailed)Volatile.Write(ref state,new ViewState(null,null,EmptyRequests,false,"session-invalid"));}
private ViewState Current{get{return Volatile.Read(ref state);}}private bool MatchesAccount(ViewState value)=>value.AccountId==Connection.Session?.User.Id;
/// <summary>
/// When the snapshot belongs to another account, callers get an empty document for the current
/// user, or null when signed out.
/// </summary>
public ProbeCloudCacheDocument? Cache{get{var s=Current;var a=Connection.Session?.User.Id;return s.AccountId==a?s.Cache:a==null?null:new ProbeCloudCacheDocument{UserId=a};}}
public ProbeCloudRequests Requests{get{var s=Current;return MatchesAccount(s)&&Connection.HasValidConnection&&s.Online?s.Requests:EmptyRequests;}}
public bool Online{get{var s=Current;return MatchesAccount(s)&&Connection.HasValidConnection&&s.Online;}}
/// <summary>
/// When the snapshot is stale, the status comes from the session alone; an invalid connection reads
/// as "expired" even over a matching snapshot.
/// </summary>
public string Status{get{var s=Current;if(!MatchesAccount(s))return Connection.Session==null?"local":Connection.HasValidConnection?"offline":"expired";return Connection.Session!=null&&!Connection.HasValidConnection?"expired":s.Status;}}
/// <summary>
/// Any listed load error leaves an empty document for the user with status cache-invalid rather
/// than failing.
/// </summary>
public void LoadAccountCache(){var one=Connection.Session;if(one==null){Volatile.Write(ref state,new ViewState(null,null,EmptyRequests,false,"local"));return;}var fresh=new ProbeCloudCacheDocument{UserId=one.User.Id};try{var viewed=Store.Load(one.User.Id);Volatile.Write(ref state,new ViewState(one.User.Id,viewed,EmptyRequests,false,Connection.HasValidConnection?"offline":"expired"));}catch(Exception ex)when(ex is InvalidDataException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException){Volatile.Write(ref state,new ViewState(one.User.Id,fresh,EmptyRequests,false,"cache-invalid"));}}
/// <summary>
/// The account is checked after the refresh and again after the cache merge, because the session
/// can change across the awaits. On failure with no session, the state becomes "reconnect". If the
/// account changed, its cache is reloaded. Otherwise the cache stays but goes offline: a 403 reads
/// as "denied" and an existing cache-invalid status is kept. The exception is always rethrown.
/// </summary>
public async Task SynchronizeAsync(CancellationToken ct=default){await gate.WaitAsync(ct);try{var beforeRefresh=Connection.Session;if(beforeRefresh==null){LoadAccountCache();return;}if(Cache?.UserId!=beforeRefresh.User.Id)LoadAccountCache();try{var result=await Connection.RefreshAsync(ct);ct.ThrowIfCancellationRequested();if(Connection.Session?.User.Id!=result.Library.User.Id)throw new InvalidDataException("cloud_account_mismatch");var viewed=Store.Synchronize(result.Library.User,result.Library.Profiles,result.SyncedAtUtc,ct);if(Connection.Session?.User.Id!=result.Library.User.Id){LoadAccountCache();throw new InvalidDataException("cloud_account_mismatch");}Volatile.Write(ref state,new ViewState(result.Library.User.Id,viewed,result.Requests,true,"online"));}catch(Exception e){var previous=Current;var one=Connection.Session?.User.Id;if(one==null)Volatile.Write(ref state,new ViewState(null,null,EmptyRequests,false,"reconnect"));else if(previous.AccountId!=one)LoadAccountCache();else{Volatile.Write(ref state,previous with{Online=false,Requests=EmptyRequests,Status=(e is ProbeCloudException{StatusCode:403})?"denied":(previous.Status=="cache-invalid"?"cache-invalid":"offline")});}throw;}}finally{gate.Release();}}
/// <summary>
/// Does nothing without a valid connection and swallows every failure except cancellation.
/// </summary>
public async Task AutoSynchronizeAsync(CancellationToken ct=default){if(!Connection.HasValidConnection)return;try{await SynchronizeAsync(ct);}catch(Exception ex)when(ex is not OperationCanceledException){}}
public void Dispose()=>Client.Dispose();
/// <summary>
/// Sessions are validated with allowExpired set, so an expired session still loads; listed errors
/// yield null and set ReadFailed.
/// </summary>
private sealed class SafeStore:IProbeCloudSessionStore{readonly IProbeCloudSessionStore inner;public bool ReadFailed{get;private set;}public SafeStore(IProbeCloudSessionStore inner)=>this.inner=inner;public ProbeCloudSession? Load(){try{var s=inner.Load();s?.Validate(DateTimeOffset.UtcNow,allowExpired:true);return s;}catch(Exception ex)when(ex is InvalidDataException or IOException or UnauthorizedAccessException or ProbeCloudException){ReadFailed=true;return null;}}public void Save(ProbeCloudSession s)=>inner.Save(s);public void Forget()=>inner.Forget();}}
