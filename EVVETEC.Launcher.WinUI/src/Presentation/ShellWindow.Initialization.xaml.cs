/*
 * Sets up the shell window once services are ready. It builds the view model, hooks window and
 * model events, loads settings and applies them, checks for updates, resumes the session and then
 * acts on command-line switches. _closing is checked at the start and again after the update
 * refresh, so a window that closed in the meantime stops early. A separate routine drives
 * navigation and takes screenshots for a named capture target, ending each run with a delayed shot
 * named after that target.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using EVVETEC.Application;
using EVVETEC.Launcher.WinUI.Presentation.Views;
using Windows.Graphics;
namespace EVVETEC.Launcher.WinUI.Presentation;
public sealed partial class ShellWindow : Window
{
 /// <summary>
 /// For target "10" the loop covers four severities: it shows a dialog, waits 350 ms so it renders,
 /// captures it, hides it and then awaits the ShowAsync task, then captures the notice bar in that
 /// severity. Targets "03" and "09" open the first game with a download available; First throws if
 /// there is none.
 /// </summary>
 async Task CaptureTargetAsync(string target)
 {
  // The composite targets are matched first, and only when none matches are the page targets below
  // tried.
  if(target=="03-six")await CaptureSixTabsAsync();else if(target=="03-notes")await CaptureAuthoritativeNotesAsync();else if(target=="03-team")await CaptureContributorsAsync();else if(target=="03-review")await CaptureDetailReviewAsync();else if(target=="03-tabs")await CaptureDetailTabsAsync();else if(target=="all")await CaptureRemediationAsync();
  else if(target=="10"){Navigate("catalog");foreach(var severity in new[]{InfoBarSeverity.Success,InfoBarSeverity.Informational,InfoBarSeverity.Warning,InfoBarSeverity.Error}){var dialog=Dialogs.Create(Root,"Arayüz doğrulaması",new TextBlock{Text="Bu gerçek native diyalogun görsel denetimidir. Oyun indirme veya kurulum işlemi yapılmadı.",TextWrapping=TextWrapping.Wrap},severity);var opening=dialog.ShowAsync();await Task.Delay(350,Lifetime);await ShotAsync("10-diyalog-"+severity);dialog.Hide();await opening;Notice.Severity=severity;Notice.Title="Arayüz doğrulaması";Notice.Message="Bu native bildirim görünümü denetleniyor. Oyun işlemi yapılmadı.";Notice.IsOpen=true;await ShotAsync("10-bildirim-"+severity);Notice.IsOpen=false;}}
  else{Navigate(target switch{"04"=>"library","05"=>"downloads","06"=>"community","07"=>"settings","08"=>"updates",_=>"catalog"});if(target is "03" or "09")await OpenGameAsync(Model.Games.First(c=>c.Entry.DownloadAvailable));if(target=="11"&&PageHost.Content is CatalogView catalog)catalog.SetSearch("eslesmeyen-oyun-qa-040");if(target=="06")await CaptureExistingForumContractAsync();}
  // A cancelled Lifetime token ends this wait by throwing, so the final "-hedef" shot is skipped.
  await Task.Delay(1000,Lifetime);await ShotAsync(target+"-hedef");return;
 }
 internal async Task InitializeAsync(LauncherServices services)
 {
  // This return happens before the Closed handler that receives the services is attached, so they
  // are disposed here.
  if(_closing){await services.DisposeAsync();return;}
  Model=new LauncherViewModel(services);
  Root.DataContext=Model;
  Landing.Initialize(this,Model);
  Model.PropertyChanged+=ModelChanged;
  // The observer hooks this window's native handle and runs SessionEndConfirmed with these
  // services; the Closed handler on the next line receives it.
  var windowsSession=new WindowsSessionObserver(WinRT.Interop.WindowNative.GetWindowHandle(this),()=>SessionEndConfirmed(services));
  Closed+=(_,_)=>WindowClosed(services,windowsSession);
  Model.Distribution.PropertyChanged+=ModelChanged;
  Model.Operations.CollectionChanged+=OperationsChanged;
  Model.Notifications.CollectionChanged+=(_,e)=>NotificationsChanged(services,e);
  Model.InstallationFocusRequested+=InstallationFocusRequested;
  Model.SessionTerminatedExternally+=message=>SessionTerminated(services,message);
  // Settings must load before ApplyTheme and the tray check read services.Settings.Value.
  await services.Settings.LoadAsync(Lifetime);
  ApplyTheme(services.Settings.Value.Theme,false);
  ApplyAppearance();
  // A failure is logged by exception type name only and does not stop start-up.
  try{ApplyDownloadPreferences();}catch(Exception error){services.Logger.Warning("İndirme tercihi uygulanmadı: "+error.GetType().Name);}
  State();
  // The refresh is awaited first so UpdateBlocksWorkspace is known; the window may close during
  // it, hence the _closing check.
  await RefreshUpdatesAsync(false);
  if(_closing)return;
  // A stored session resumes silently, unless a mandatory update keeps the workspace closed.
  if(!UpdateBlocksWorkspace)await Model.InitializeAsync(Lifetime);
  State();
  if(Environment.GetCommandLineArgs().Contains("--background")&&services.Settings.Value.StartInTray)MinimizeToTray();
  var args=Environment.GetCommandLineArgs();
  // Passing true routes even already-handled pointer presses to the diagnostic handler.
  if(NativeDiagnosticsEnabled)Root.AddHandler(UIElement.PointerPressedEvent,new PointerEventHandler((_,e)=>DiagnosticPointerPressed(services,e)),true);
  // Dual-cover wins over plain --ui-smoke; --desktop-premium-test starts login without awaiting
  // it, and only when signed out.
  if(args.Contains("--ui-smoke")&&args.Contains("--dual-cover-smoke"))await CaptureDualCoverComponentsAsync();
  else if(args.Contains("--ui-smoke"))await CaptureLoginAsync();
  else if(args.Contains("--capture-premium"))await CaptureAuthenticatedAsync();
  else if(args.Contains("--desktop-premium-test")&&!Model.SignedIn)Run(Model.LoginAsync(Lifetime));
 }
 [StructLayout(LayoutKind.Sequential)]struct QaPoint{public int X,Y;}
}
