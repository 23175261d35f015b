/*
 * A WPF window that lists review records newest first and shows facts, a distribution plot and raw
 * result text for the one selected. From there the user can apply it to one of three destinations,
 * or withdraw an active application, with a written rationale. Selection changes call
 * ShowSelected, which checks the application ledger and sets displayIntegrityFailure.
 * UpdateButtons combines that flag, the ledger and the pending cancellation source to enable the
 * actions. Applying runs asynchronously through a caller-supplied delegate, and while it runs,
 * closing the window is refused. Status text is kept as a function so it can be rebuilt when the
 * display language changes.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;
using Brushes = System.Windows.Media.Brushes;
namespace PelbeTor.DesktopUi;
public sealed class ScientificReviewsWindow:Window
{
 /// <summary>
 /// saved holds the Snapshot() of each record passed in, validated once in the constructor; it
 /// feeds the list (reordered by date) and is the set every ledger is checked against.
 /// </summary>
 readonly ScientificReviewRecord[] saved;readonly string context,originalContentHash;
 /// <summary>
 /// Invoked afresh on each Ledger() call, so every refresh sees the caller's current applications;
 /// when null the ledger is treated as empty.
 /// </summary>
 readonly Func<IEnumerable<ScientificReviewApplication>>? applications;
 /// <summary>
 /// Receives a snapshot of the record, the destination id, the trimmed rationale and the
 /// cancellation token; when null the Apply button never enables.
 /// </summary>
 readonly Func<ScientificReviewRecord,string,string,CancellationToken,Task>? apply;
 /// <summary>
 /// Called with the active application's Id and the trimmed rationale; when null the Withdraw
 /// button never enables.
 /// </summary>
 readonly Action<string,string>? withdraw;
 readonly ListBox list=new() { Width=250 };readonly TextBox facts=new() { IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
 readonly TextBox raw=new() { IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.NoWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=180 };
 readonly TextBox note=new() { AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=55,MaxHeight=100,VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
 readonly ComboBox target=new() { MinWidth=230,SelectedValuePath="Id",DisplayMemberPath="Label" };readonly TextBlock intro=Text(),scope=Text(),noteLabel=Text(),status=Text();
 readonly Button applyButton=new() { Padding=new(14,8,14,8),Margin=new(4) },withdrawButton=new() { Padding=new(14,8,14,8),Margin=new(4) },cancelButton=new() { Padding=new(14,8,14,8),Margin=new(4),IsEnabled=false };
 readonly Expander rawPanel=new() { IsExpanded=false,Margin=new(0,8,0,0) };
 /// <summary>
 /// cancellation is non-null only while an apply is awaited; displayIntegrityFailure is true when
 /// the last ShowSelected threw, and it blocks Apply.
 /// </summary>
 CancellationTokenSource? cancellation;bool displayIntegrityFailure;
 Func<string>? statusMessage;
 /// <summary>
 /// Keeping the function rather than its text lets RefreshLabels re-run it after a language switch.
 /// </summary>
 void SetStatus(Func<string> message){statusMessage=message;status.Text=message();}
 public void ShowSourceNotice(string notice){SetStatus(()=>UiText.TranslateDisplay(notice,UiText.Language));}
 /// <summary>
 /// The getter falls back to "local-signal" when nothing is selected; the setter accepts only the
 /// three ids that RefreshLabels puts in the combo box.
 /// </summary>
 public void ShowSourceNotice(Func<string> notice){SetStatus(notice);}public string SelectedDestination{get=>target.SelectedValue is string s?s:"local-signal";set{if(value!="local-signal"&&value!="map-local"&&value!="report")throw new ArgumentException("Unsupported supplement destination.");target.SelectedValue=value;}}
 readonly ScientificWorkflowDistributionPlot distribution=new() { Height=185,Margin=new(0,0,0,8),Visibility=Visibility.Collapsed };
 /// <summary>
 /// Spanish is chosen only when the language is exactly "es"; any other value yields English.
 /// </summary>
 string L(string es,string en)=>UiText.Language=="es"?es:en;static TextBlock Text()=>new() { TextWrapping=TextWrapping.Wrap,Margin=new(0,5,0,8) };
 public ScientificReviewsWindow(Window owner,IEnumerable<ScientificReviewRecord> records,string context,Func<IEnumerable<ScientificReviewApplication>>? applications=null,Func<ScientificReviewRecord,string,string,CancellationToken,Task>? apply=null,Action<string,string>? withdraw=null,string? originalContentHash=null)
 {
  saved=records.Select(r=>r.Snapshot()).ToArray();ScientificReviewReporting.Validate(saved);
  this.context=context;this.applications=applications;this.apply=apply;this.withdraw=withdraw;this.originalContentHash=originalContentHash;Owner=owner;Width=1120;Height=820;MinWidth=900;MinHeight=660;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  SetResourceReference(StyleProperty,typeof(Window));
  if(owner.TryFindResource("CanvasBrush")!=null) SetResourceReference(BackgroundProperty,"CanvasBrush");
  if(owner.TryFindResource("InkBrush")!=null) SetResourceReference(ForegroundProperty,"InkBrush");
  DockPanel root=new() { Margin=new(20) };Content=root;
  DockPanel header=new();var selector=ScientificWorkflowTheme.Selector(this);DockPanel.SetDock(selector,Dock.Right);header.Children.Add(selector);header.Children.Add(intro);DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  // Each list row is three TextBlocks bound to Kind, CreatedUtc and Id at 13, 11 and 10 points;
  // CreatedUtc renders as yyyy-MM-dd HH:mm:ss followed by " UTC".
  var summary=new FrameworkElementFactory(typeof(StackPanel));foreach(var item in new[]{("Kind",13.0,"{0}"),("CreatedUtc",11.0,"{0:yyyy-MM-dd HH:mm:ss} UTC"),("Id",10.0,"{0}")}){var text=new FrameworkElementFactory(typeof(TextBlock));text.SetValue(TextBlock.FontSizeProperty,item.Item2);text.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);text.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding(item.Item1){StringFormat=item.Item3});summary.AppendChild(text);}
  list.ItemTemplate=new DataTemplate(typeof(ScientificReviewRecord)){VisualTree=summary};list.ItemsSource=saved.OrderByDescending(r=>r.CreatedUtc).ToArray();DockPanel.SetDock(list,Dock.Left);root.Children.Add(list);
  // Docking order matters: controls go to the bottom first, then the raw panel above them, the
  // plot at the top, and facts, added last, fills the remaining space.
  var content=new DockPanel{Margin=new(18,0,0,0)};root.Children.Add(content);var controls=new StackPanel();controls.Children.Add(scope);controls.Children.Add(target);controls.Children.Add(noteLabel);controls.Children.Add(note);var actions=new WrapPanel();actions.Children.Add(applyButton);actions.Children.Add(withdrawButton);actions.Children.Add(cancelButton);controls.Children.Add(actions);controls.Children.Add(status);DockPanel.SetDock(controls,Dock.Bottom);content.Children.Add(controls);
  rawPanel.Content=raw;DockPanel.SetDock(rawPanel,Dock.Bottom);content.Children.Add(rawPanel);
 DockPanel.SetDock(distribution,Dock.Top);content.Children.Add(distribution);
 // These controls are excluded from the generic localization pass because RefreshLabels sets their
 // text through L.
 content.Children.Add(facts);foreach(var protectedText in new DependencyObject[]{facts,raw,note,status,target,intro,scope,noteLabel,rawPanel,applyButton,withdrawButton,cancelButton})DesktopUiLocalization.SetSkip(protectedText,true);
  // Destination and note edits only re-evaluate the buttons; they do not rebuild the displayed
  // facts.
  list.SelectionChanged+=(_,_)=>ShowSelected();target.SelectionChanged+=(_,_)=>UpdateButtons();note.TextChanged+=(_,_)=>UpdateButtons();
  applyButton.Click+=async(_,_)=>await ApplySelectedAsync();
  // The handler on the static LanguageChanged event is removed again on Closed.
  withdrawButton.Click+=(_,_)=>WithdrawSelected();cancelButton.Click+=(_,_)=>cancellation?.Cancel();UiText.LanguageChanged+=LanguageChanged;
  // While an apply is pending the close is refused and cancellation is requested; the user must
  // close again once the apply has finished.
  Closing+=(_,e)=>{if(cancellation!=null){e.Cancel=true;cancellation.Cancel();SetStatus(()=>L("Cancelando antes de cerrar…","Cancelling before closing…"));}};Closed+=(_,_)=>UiText.LanguageChanged-=LanguageChanged;
  ScientificWorkflowTheme.Set(this,ScientificWorkflowTheme.IsDark(owner));
  RefreshLabels();
  // Setting SelectedIndex fires SelectionChanged, which shows the first record; with no records
  // ShowSelected is called directly to show the placeholder text.
  if(saved.Length>0)list.SelectedIndex=0;else ShowSelected();
 }
 /// <summary>
 /// The event may arrive off the UI thread, so the refresh is marshalled through the Dispatcher.
 /// </summary>
 void LanguageChanged(object? sender,EventArgs args){if(Dispatcher.CheckAccess())RefreshLabels();else Dispatcher.BeginInvoke(RefreshLabels);}
 void RefreshLabels()
 {
  Title=L("Revisiones científicas · evidencia y aplicación","Scientific reviews · evidence and application");
  intro.Text=L("Conserve la revisión anterior. Aceptar documenta evidencia; aplicar vincula explícitamente un suplemento a un destino. Ninguna de estas acciones identifica especies ni sustituye el mapa global.","Keep the previous review accessible. Acceptance documents evidence; applying explicitly links a supplement to a destination. Neither action identifies species or replaces the global map.");
  scope.Text=L("Destino del suplemento · sin recalcular ni sobrescribir resultados","Supplement destination · no recalculation or result overwrite");
  noteLabel.Text=L("Justificación de aplicación o retirada (mínimo 15 caracteres)","Application or withdrawal rationale (at least 15 characters)");
  // Replacing ItemsSource with new objects resets the selection, so the current Id is read first
  // and restored through SelectedValuePath.
  var selectedDestination=target.SelectedValue as string??"local-signal";
  target.ItemsSource=new[]{new{Id="local-signal",Label=L("Señal local · snapshot conservado","Local signal · retained snapshot")},new{Id="map-local",Label=L("Mapa · suplemento local, no campo global","Map · local supplement, not the global field")},new{Id="report",Label=L("Informe · evidencia contextual","Report · contextual evidence")}};target.SelectedValue=selectedDestination;
  applyButton.Content=L("Aplicar revisión explícitamente","Explicitly apply review");withdrawButton.Content=L("Retirar del destino · conservar historial","Withdraw from destination · retain history");cancelButton.Content=L("Cancelar aplicación","Cancel application");rawPanel.Header=L("JSON y procedencia conservados · avanzado","Retained JSON and provenance · advanced");
  // Re-runs the stored status function so the message appears in the new language.
  if(statusMessage!=null)status.Text=statusMessage();
  ShowSelected();
 }
 ScientificReviewApplication[] Ledger()=>applications?.Invoke().ToArray()??Array.Empty<ScientificReviewApplication>();
 void ShowSelected()
 {
  // Cleared first so that a successful display lifts a failure left by an earlier selection.
  displayIntegrityFailure=false;
  try
  {
   // The ledger is validated against saved before anything is presented; any exception from
   // validation or presentation goes to the catch, which shows only the raw result.
   if(list.SelectedItem is ScientificReviewRecord r)
   {var ledger=Ledger();ScientificReviewApplications.Validate(ledger,saved);distribution.Set(ScientificWorkflowPresentation.Create(r,ledger,context,UiText.Language,originalContentHash));facts.Text=ScientificWorkflowPresentation.Describe(r,ledger,context,UiText.Language,originalContentHash);raw.Text=ScientificReviewReporting.Describe(r,context,UiText.Language,originalContentHash)+"\n\n"+r.Result.ToString();}
   else {facts.Text=L("Todavía no hay revisiones vinculadas. Abra Señal local → Laboratorio científico, calcule y acepte una revisión documentada.","No attached reviews yet. Open Local signal → Scientific workbench, calculate and accept a documented review.");raw.Clear();distribution.Set(null);}
  }
  catch(Exception exception)
  {displayIntegrityFailure=true;facts.Text=L("No se puede acreditar esta revisión: ","This review cannot be verified: ")+exception.Message;raw.Text=list.SelectedItem is ScientificReviewRecord failed?failed.Result.ToString():"";distribution.Set(null);}
  // Runs on both the normal and the failure path so the buttons follow the new flag.
  UpdateButtons();
 }
 /// <summary>
 /// Looks among the applications active for this context, content hash and chosen destination for
 /// the first one whose ReviewId matches the selected record; with no selection it returns null.
 /// </summary>
 ScientificReviewApplication? ActiveSelected()=>list.SelectedItem is ScientificReviewRecord r?ScientificReviewApplications.Active(Ledger(),saved,context,originalContentHash,target.SelectedValue as string).FirstOrDefault(a=>a.ReviewId==r.Id):null;
 void UpdateButtons()
 {
  var selected=list.SelectedItem as ScientificReviewRecord;
  var destination=target.SelectedValue as string;
  bool valid=selected!=null&&destination!=null&&ScientificReviewApplications.CanApply(selected,context,destination,originalContentHash);
  // The rationale must be 15 to 10000 characters after trimming, so "  too short    " (9
  // characters) fails. An InvalidDataException from the ledger lookup disables Apply and leaves
  // hasActive false; other exception types propagate.
  var length=note.Text.Trim().Length;bool rationaleValid=length>=15&&length<=10000;bool hasActive=false;try{hasActive=ActiveSelected()!=null;}catch(InvalidDataException){valid=false;}
  // Apply stays off while this review already has an active application at the chosen destination,
  // so it must be withdrawn before it can be applied there again.
  applyButton.IsEnabled=cancellation==null&&apply!=null&&valid&&rationaleValid&&!hasActive&&!displayIntegrityFailure&&target.SelectedValue is string;
  // Withdraw needs only a delegate, a valid rationale and an active application; it does not
  // depend on CanApply or the integrity flag.
  withdrawButton.IsEnabled=cancellation==null&&withdraw!=null&&rationaleValid&&hasActive;
  cancelButton.IsEnabled=cancellation!=null;
 }
 public async Task ApplySelectedAsync()
 {
  // The public method repeats the button's guards and returns silently when any of them fails.
  if(cancellation!=null||apply==null||list.SelectedItem is not ScientificReviewRecord record||target.SelectedValue is not string destination)return;
  // The source is created before UpdateButtons so Apply and Withdraw disable and Cancel enables
  // for the whole await.
  var rationale=note.Text.Trim();cancellation=new();UpdateButtons();
  // Cancellation and other failures only set status text. The finally block disposes and clears
  // the source, then calls ShowSelected to reload the ledger and buttons.
  try{await apply(record.Snapshot(),destination,rationale,cancellation.Token);SetStatus(()=>L("Suplemento aplicado y trazado. Los resultados originales no se han modificado.","Supplement applied and traced. Original results were not changed."));}
  catch(OperationCanceledException){SetStatus(()=>L("Aplicación cancelada; no se publica una decisión parcial.","Application cancelled; no partial decision is published."));}
  catch(Exception exception){SetStatus(()=>L("No se aplicó: ","Not applied: ")+UiText.TranslateDisplay(exception.Message));}
  finally{cancellation.Dispose();cancellation=null;ShowSelected();}
 }
 void WithdrawSelected()
 {
  try
  {
   // The lookup is inside the try so that ledger errors are reported in the status line instead of
   // escaping the click handler.
   var active=ActiveSelected();if(withdraw==null||active==null)return;
   withdraw(active.Id,note.Text.Trim());
   SetStatus(()=>L("Vínculo retirado; la revisión y sus decisiones anteriores siguen conservadas.","Link withdrawn; the review and previous decisions remain retained."));
   // Reloads the display so the withdrawn link no longer counts as active and Apply can enable
   // again.
   ShowSelected();
  }
  catch(Exception exception){SetStatus(()=>L("No se retiró: ","Not withdrawn: ")+UiText.TranslateDisplay(exception.Message));}
 }
}
