/*
 * A WPF window that pins a trusted feed and public key from a local JSON file, checks a signed
 * release, stages its package into a separate folder, and opens either the staged executable or
 * the retained previous one. Every button runs through Act, which uses the busy flag to allow one
 * operation at a time and shows any exception as status text. Persistent state lives in
 * DesktopUpdateStore and is reloaded at the start of each operation. The in-memory verified
 * release from CheckAsync must exist before StageAsync can run, and reconfiguring trust clears it.
 * One cancellation source is shared by all async work and is cancelled when the window closes or
 * is asked to close mid-operation.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed class DesktopUpdateWindow : Window
{
    private readonly string product;
    /// <summary>
    /// Optional callback run before either executable is opened; if it returns false, the launch is
    /// abandoned before any confirmation dialog.
    /// </summary>
    private readonly Func<Window, Task<bool>>? saveSession;
    private readonly DesktopUpdateStore store;
    private readonly SecureDesktopUpdate updater = new();
    private readonly TextBlock status = new() { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,16,0,12) };
    private readonly TextBox facts = new() { IsReadOnly=true, AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, MinHeight=140, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    private readonly StackPanel actions = new() { Orientation=Orientation.Horizontal };
    /// <summary>
    /// Its token is passed to every async call, so closing the window cancels whatever check,
    /// download or verification is in progress.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set by Act for the whole duration of one action; the Closing handler reads it to refuse
    /// closing while work is running.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Release returned by the last successful CheckAsync; null until a check succeeds and reset to
    /// null whenever trust is reconfigured.
    /// </summary>
    private VerifiedDesktopUpdate? verified;

    /// <summary>
    /// Returns the Spanish text only when UiText.Language is exactly "es"; any other language gets
    /// the English text.
    /// </summary>
    private string L(string es, string en) => UiText.Language == "es" ? es : en;
    /// <summary>
    /// Staging folder under the user's local application data; ConfigureAsync also uses it to
    /// refuse trust files that sit inside it.
    /// </summary>
    private static string StagingRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Updates");

    public DesktopUpdateWindow(Window owner, string product, Func<Window, Task<bool>>? saveSession = null)
    {
        this.product = product;
        this.saveSession = saveSession;
        store = new DesktopUpdateStore(product);
        Owner=owner; Width=840; Height=620; MinWidth=650; MinHeight=480; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // The facts box shows raw values such as URLs, hashes, paths and fingerprints, and is
        // marked here so DesktopUiLocalization skips it.
        DesktopUiLocalization.SetSkip(facts, true);

        StackPanel root = new() { Margin=new Thickness(24) };
        root.Children.Add(new TextBlock { Text=L("Actualizaciones verificadas · sin sustituir tu instalación","Verified updates · your current installation is retained"), FontSize=24, TextWrapping=TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text=L("La confianza se configura una vez mediante una clave pública obtenida por un canal independiente. El feed no puede aportar una clave para confiar en sí mismo. No se actualiza en silencio ni se envían muestras.","Trust is configured once using a public key obtained through an independent channel. The feed cannot supply its own trusted key. No silent update or sample upload occurs."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,12,0,16) });
        Action("Configurar confianza…","Configure trust…", ConfigureAsync);
        Action("Comprobar versión","Check version", CheckAsync);
        Action("Preparar descarga","Stage download", StageAsync);
        root.Children.Add(actions);
        root.Children.Add(status);
        root.Children.Add(facts);
        Button launch = new() { Content=L("Guardar y abrir versión preparada","Save and open staged version"), Margin=new Thickness(0,18,0,8), Padding=new Thickness(12) };
        // The launch and previous buttons sit outside the actions panel, so Act does not disable
        // them, but Act's busy check still ignores their clicks while another action runs.
        launch.Click += async (_, _) => await Act(LaunchAsync);
        root.Children.Add(launch);
        Button previous = new() { Content=L("Abrir versión anterior conservada","Open retained previous version"), Margin=new Thickness(0,0,0,8), Padding=new Thickness(12) };
        previous.Click += async (_, _) => await Act(OpenPreviousAsync);
        root.Children.Add(previous);
        ScrollViewer scroll=new(){Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; Content=scroll;
        // Reads only the local store when shown; no network request happens until the user clicks
        // Check version.
        Loaded += (_,_) => ShowConfiguration();
        // Closing during an action is refused and the running work is cancelled; the user has to
        // close again once Act has cleared busy.
        Closing += (_,e) => { if(busy){e.Cancel=true;lifetime.Cancel();status.Text=L("Cancelando; espere antes de cerrar.","Cancelling; wait before closing.");} };
        // Cancels first so no pending call keeps using the updater or token source after they are
        // disposed.
        Closed += (_,_) => { lifetime.Cancel(); updater.Dispose(); lifetime.Dispose(); };
        Title=L("Actualización segura · configuración y recuperación","Secure updates · configuration and recovery");
    }

    /// <summary>
    /// Re-entrant clicks return immediately; cancellation gets its own message, and any other
    /// exception is translated into the status line. The finally block re-enables the buttons
    /// whether the action succeeds or fails.
    /// </summary>
    private async Task Act(Func<Task> action)
    { if(busy)return;busy=true;actions.IsEnabled=false;try{await action();}catch(OperationCanceledException){status.Text=L("Operación cancelada; la instalación anterior sigue intacta.","Operation cancelled; the previous installation remains intact.");}catch(Exception exception){status.Text=UiText.TranslateDisplay(exception.Message);}finally{busy=false;actions.IsEnabled=true;}}
    /// <summary>
    /// Only reads the store; a load failure is shown as status text instead of being thrown out of
    /// the Loaded handler.
    /// </summary>
    private void ShowConfiguration()
    {
        try
        {
            DesktopUpdateState state=store.Load();
            status.Text=state.Trust is null?L("Desactivado: falta feed oficial y clave pública independiente. No se ha hecho ninguna petición de red.","Disabled: an official feed and independently trusted public key are missing. No network request has been made."):L("Confianza configurada. La comprobación sólo se inicia a petición.","Trust configured. Checks start only on request.");
            facts.Text=state.Trust is null?L("Configure un documento JSON local con product, channel, feedUrl y pinnedPublicKeyPem. Obtenga/verifique la huella fuera de la descarga; no hay una clave de producción incorporada.","Configure a local JSON document with product, channel, feedUrl and pinnedPublicKeyPem. Obtain/verify its fingerprint independently of the download; no production signing key is embedded."):$"{state.Trust.Product} · {state.Trust.Channel}\n{state.Trust.FeedUrl}\nRSA SHA-256: {SecureDesktopUpdate.KeyFingerprint(state.Trust.PinnedPublicKeyPem)}\nSequence: {state.HighestSequence}\nStaged: {state.Staged?.Version ?? "—"}";
        }
        catch(Exception exception){status.Text=UiText.TranslateDisplay(exception.Message);}
    }

    /// <summary>
    /// Does synchronous work but returns a Task so it fits the Func&lt;Task&gt; signature that Act
    /// and Action expect.
    /// </summary>
    private Task ConfigureAsync()
    {
        OpenFileDialog dialog=new(){Title=L("Configuración de confianza obtenida por canal independiente","Trust configuration obtained independently"),Filter="JSON|*.json"};
        if(dialog.ShowDialog(this)!=true)return Task.CompletedTask;
        string fullPath=Path.GetFullPath(dialog.FileName);
        // Refuses files under the application folder or the staging root. The separator appended
        // to StagingRoot keeps sibling folders from matching: ...\Updates\t.json is rejected,
        // while ...\UpdatesOld\t.json is not.
        if(fullPath.StartsWith(Path.GetFullPath(AppContext.BaseDirectory),StringComparison.OrdinalIgnoreCase)||fullPath.StartsWith(StagingRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(L("No se importa confianza desde el propio paquete de aplicación/actualización.","Trust cannot be imported from the application/update package itself."));
        // The size is checked before the file is read: anything over 32768 bytes is refused.
        if(new FileInfo(fullPath).Length>32*1024)throw new InvalidDataException("Trust configuration exceeds its bound.");
        DesktopUpdateTrust trust=JsonSerializer.Deserialize<DesktopUpdateTrust>(File.ReadAllText(fullPath),JsonDefaults.Options)??throw new InvalidDataException("Empty trust configuration.");
        // The configuration must pass its own validation and name the same product this window was
        // created for.
        trust.Validate(); if(trust.Product!=product)throw new InvalidDataException("Trust configuration belongs to another product.");
        string fingerprint=SecureDesktopUpdate.KeyFingerprint(trust.PinnedPublicKeyPem);
        // Choosing Cancel leaves the stored trust untouched.
        if(MessageBox.Show(this,L("Confirme que ha contrastado esta huella RSA por un canal independiente del feed:\n","Confirm that you verified this RSA fingerprint independently of the feed:\n")+fingerprint+"\n"+trust.FeedUrl,L("Fijar clave pública confiable","Pin trusted public key"),MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return Task.CompletedTask;
        // Clearing verified stops a release checked under the old trust from being staged under
        // the new one.
        store.Configure(trust);verified=null;ShowConfiguration();return Task.CompletedTask;
    }

    private async Task CheckAsync()
    {
        // Without pinned trust nothing is contacted; the exception ends up in the status line
        // through Act.
        DesktopUpdateState state=store.Load();DesktopUpdateTrust trust=state.Trust??throw new InvalidDataException(L("Configure primero una clave pública independiente y el feed oficial.","First configure an independent public key and official feed."));
        // The highest sequence recorded so far is handed to the updater along with the pinned
        // trust.
        verified=await updater.CheckAsync(trust,state.HighestSequence,lifetime.Token);
        // Records the checked release in the store before it is displayed.
        store.Observe(verified);
        facts.Text=$"{verified.Release.Product} · {verified.Release.Version} · {verified.Release.Channel}\nSequence: {verified.Release.Sequence}\nSHA-256: {verified.Release.PackageSha256}\n{verified.Release.DownloadUrl}\nExpires UTC: {verified.Release.ExpiresUtc:O}";
        status.Text=L("Firma y feed comprobados. No se ha descargado ni iniciado la nueva aplicación.","Signature and feed verified. The new application has not been downloaded or launched.");
    }

    private async Task StageAsync()
    {
        // Staging needs a release from CheckAsync in this window session; the stored state alone
        // is not enough.
        if(verified is null)throw new InvalidOperationException(L("Compruebe la versión antes de preparar la descarga.","Check the version before staging a download."));
        if(MessageBox.Show(this,L("¿Descargar el paquete firmado en una carpeta nueva? No se sustituye el programa actual.","Download the signed package into a new folder? The current program will not be replaced."),Title,MessageBoxButton.OKCancel,MessageBoxImage.Question)!=MessageBoxResult.OK)return;
        // The running executable's path is passed to the staging call alongside the staging root.
        DesktopUpdateState state=store.Load();string current=Environment.ProcessPath??throw new InvalidOperationException("Current executable unavailable.");
        // Progress<string> is created on the UI thread, so its reports are posted back there and
        // can update status safely.
        StagedDesktopUpdate staged=await updater.DownloadAndStageAsync(verified,state.Trust!,state.HighestSequence,StagingRoot,current,new Progress<string>(text=>status.Text=text),lifetime.Token);
        // Saving the staged result is what lets LaunchAsync and OpenPreviousAsync find it later
        // from the store.
        store.Observe(verified,staged);
        status.Text=L("Paquete verificado y preparado. Guarde y abra sólo cuando lo decida.","Verified package staged. Save and open it only when you choose.");
        facts.Text=staged.Executable+"\nSHA-256: "+staged.ExecutableSha256;
    }

    private async Task LaunchAsync()
    {
        DesktopUpdateState state=store.Load();StagedDesktopUpdate staged=state.Staged??throw new InvalidOperationException(L("No hay actualización preparada.","No update has been staged."));
        // The staged files are verified off the UI thread before the user is asked anything.
        await Task.Run(()=>SecureDesktopUpdate.VerifyStaged(staged),lifetime.Token);
        if(saveSession is not null && !await saveSession(this))return;
        if(MessageBox.Show(this,L("Se abrirá la versión nueva por separado. La actual queda abierta para conservar su trabajo; ciérrela después de comprobar la nueva. La autorización web sigue siendo obligatoria.","The new version will open separately. This one remains open to preserve your work; close it after checking the new version. Web authorization remains required."),Title,MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK)return;
        // With an active access host, the staged update is prepared through it; without one, the
        // user must accept that the new location will need registration.
        DesktopAccessHost? host=DesktopAccessHost.Current;
        if(host is not null)
            await Task.Run(()=>host.PrepareControlledUpdate(staged),lifetime.Token);
        else if(MessageBox.Show(this,L("No hay identidad activa disponible para transferir. La versión nueva requerirá registrar esta ubicación. ¿Continuar?","No active identity is available for transfer. The new location will require registration. Continue?"),Title,MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return;
        // Verification runs again after the dialogs and host preparation, and a cancellation
        // raised meanwhile stops the launch before the process starts.
        await Task.Run(()=>SecureDesktopUpdate.VerifyStaged(staged),lifetime.Token);lifetime.Token.ThrowIfCancellationRequested();
        // The new version starts as a separate process in its own folder; this window and its
        // process stay open.
        Process.Start(new ProcessStartInfo(staged.Executable){WorkingDirectory=staged.Directory,UseShellExecute=true});
        status.Text=L("Versión preparada abierta; no se han sustituido proyectos ni resultados.","Staged version opened; projects and results have not been replaced.");
    }

    private async Task OpenPreviousAsync()
    {
        StagedDesktopUpdate staged=store.Load().Staged??throw new InvalidOperationException(L("No consta una versión anterior.","No previous version is recorded."));
        // The previous executable must exist, must not be a reparse point, and must match its
        // recorded SHA-256 before anything else happens.
        if(!File.Exists(staged.PreviousExecutable)||(File.GetAttributes(staged.PreviousExecutable)&FileAttributes.ReparsePoint)!=0||TraceabilityService.ComputeFileSha256(staged.PreviousExecutable)!=staged.PreviousExecutableSha256)throw new InvalidDataException(L("El ejecutable anterior ha cambiado o no está disponible.","The previous executable has changed or is unavailable."));
        if(saveSession is not null && !await saveSession(this))return;
        if(MessageBox.Show(this,L("Abrir la versión anterior local no reduce el contador de actualizaciones ni modifica los proyectos. Compruebe la compatibilidad antes de abrir una copia nueva.","Opening the retained local version does not lower the update counter or change projects. Check compatibility before opening a new project copy."),Title,MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return;
        // Runs from the previous executable's own folder; the stored state and update counter are
        // not changed.
        Process.Start(new ProcessStartInfo(staged.PreviousExecutable){WorkingDirectory=Path.GetDirectoryName(staged.PreviousExecutable),UseShellExecute=true});
    }

    /// <summary>
    /// Adds a button to the actions panel whose click runs the given action through Act, so it
    /// shares the busy guard and error handling.
    /// </summary>
    private void Action(string es,string en,Func<Task> action)
    { Button button=new(){Content=L(es,en),Margin=new Thickness(0,0,8,8),Padding=new Thickness(12,8,12,8)};button.Click+=async(_,_)=>await Act(action);actions.Children.Add(button); }
}
