/*
 * Runs the shell window's chrome: the scrolling announcement strip, theme switching, the title-bar
 * buttons, navigation and footer buttons, and the close-and-teardown path, plus small static
 * helpers. Hover and size events call SyncMarqueeState, which starts or stops _marqueeTimer, and
 * AdvanceMarqueeTick moves the text by elapsed time. Closing cancels the first close request, asks
 * KeepWindowOpenAsync, and only then runs TeardownAsync and closes again. The _closing flag set in
 * TeardownAsync makes that second close pass straight through and halts the marquee.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Launcher.WinUI.Presentation.Views;
using EVVETEC.Application;
using EVVETEC.Shared.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;
using EPhase=EVVETEC.Application.ExperiencePhase;
namespace EVVETEC.Launcher.WinUI.Presentation;
public sealed partial class ShellWindow:Window{
 void TopAnnouncementDismiss_Click(object sender,RoutedEventArgs e){var announcement=Model?.TopAnnouncement;if(announcement is not null)Run(Model.DismissAnnouncementAsync(announcement.Id));}
 void TopAnnouncementStrip_PointerEntered(object sender,Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e){_marqueeHoverPaused=true;SyncMarqueeState();}
 void TopAnnouncementStrip_PointerExited(object sender,Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e){_marqueeHoverPaused=false;SyncMarqueeState();}
 void TopAnnouncementMarqueeViewport_SizeChanged(object sender,SizeChangedEventArgs e){
  if(TopAnnouncementMarqueeViewport is null)return;
  // Clips the viewport to its own bounds so text translated outside it is not drawn; a 300-wide
  // viewport gets a clip of (0,0,300,height).
  TopAnnouncementMarqueeViewport.Clip=new Microsoft.UI.Xaml.Media.RectangleGeometry{Rect=new Windows.Foundation.Rect(0,0,Math.Max(0,e.NewSize.Width),Math.Max(0,e.NewSize.Height))};
  // Only an untouched transform (X exactly 0) gets a starting offset of min(120, width/4), e.g. 75
  // for width 300; a running scroll is not reset on resize.
  if(TopAnnouncementMarqueeTransform is not null&&TopAnnouncementMarqueeTransform.X==0&&e.NewSize.Width>0)TopAnnouncementMarqueeTransform.X=Math.Min(120,e.NewSize.Width*0.25);
  SyncMarqueeState();
 }
 void TopAnnouncementMarqueeText_SizeChanged(object sender,SizeChangedEventArgs e){SyncMarqueeState();}
 void SyncMarqueeState(){
  if(_closing||Model is null||TopAnnouncementMarqueeViewport is null||TopAnnouncementMarqueeTransform is null)return;
  // The marquee only runs while signed in, in the Ready phase, and in marquee mode.
  if(!Model.SignedIn||Model.Phase!=EPhase.Ready||!Model.IsTopAnnouncementMarquee){if(_marqueeTimer.IsRunning)_marqueeTimer.Stop();return;}
  if(IsMarqueePaused){if(_marqueeTimer.IsRunning)_marqueeTimer.Stop();return;}
  // Resetting the timestamp on start keeps paused time out of the first tick's elapsed time.
  if(!_marqueeTimer.IsRunning){_lastMarqueeTickTimestamp=Stopwatch.GetTimestamp();_marqueeTimer.Start();}
 }
 void AdvanceMarqueeTick(){
  // Rechecks the same conditions on each tick, since they can change between ticks without a
  // resync.
  if(_closing||IsMarqueePaused||Model is not{SignedIn:true,Phase:EPhase.Ready,IsTopAnnouncementMarquee:true}){_marqueeTimer.Stop();return;}
  var now=Stopwatch.GetTimestamp();var elapsed=Stopwatch.GetElapsedTime(_lastMarqueeTickTimestamp,now).TotalSeconds;
  // Clamps the step to 5–100 ms; after a 2 s stall dt is 0.1, so at the default 88 px/s the text
  // moves only 8.8 px.
  var dt=Math.Clamp(elapsed,1.0/200,1.0/10);
  _lastMarqueeTickTimestamp=now;
  // Pixels per second; any value other than "slow" or "fast" uses 88.
  var speed=Model.TopAnnouncementScrollSpeed switch{"slow"=>48.0,"fast"=>140.0,_=>88.0};
  var viewportWidth=Math.Max(220,TopAnnouncementMarqueeViewport.ActualWidth);
  var textWidth=Math.Max(120,TopAnnouncementMarqueeTextBlock.ActualWidth);
  var next=TopAnnouncementMarqueeTransform.X-speed*dt;
  // Once the text's right edge is 24 px past the left edge, it restarts at the viewport's right
  // edge; with textWidth 400 this happens below -424.
  if(next<-textWidth-24)next=viewportWidth;
  TopAnnouncementMarqueeTransform.X=next;
 }
 /// <summary>
 /// Unknown names map to Dark. The setting is always written, but saved only if it changed and
 /// persist is true.
 /// </summary>
 internal void ApplyTheme(string theme,bool persist=true){Root.RequestedTheme=theme switch{"Light"=>ElementTheme.Light,"Default"=>ElementTheme.Default,_=>ElementTheme.Dark};UpdateThemeToggleVisual();if(Model is not null){var changed=Model.Services.Settings.Value.Theme!=theme;Model.Services.Settings.Value.Theme=theme;ApplyAppearance();if(changed&&persist)Run(Model.Services.Settings.SaveAsync());}}
 /// <summary>
 /// Caption buttons stay transparent with a foreground that contrasts with the resolved theme.
 /// </summary>
 void Caption(){var dark=Root.ActualTheme==ElementTheme.Dark;var fg=dark?Colors.White:Colors.Black;AppWindow.TitleBar.ButtonForegroundColor=fg;AppWindow.TitleBar.ButtonBackgroundColor=Colors.Transparent;AppWindow.TitleBar.ButtonInactiveBackgroundColor=Colors.Transparent;}
 /// <summary>
 /// Each navigation button's Tag must be non-null; its string is the route.
 /// </summary>
 void Navigation_Click(object s,RoutedEventArgs e)=>Navigate(((FrameworkElement)s).Tag.ToString()!);
 void Settings_Click(object s,RoutedEventArgs e)=>Navigate("settings");
 void Account_Click(object s,RoutedEventArgs e)=>Navigate("account");
 void Refresh_Click(object s,RoutedEventArgs e)=>Refresh();
 void Logout_Click(object s,RoutedEventArgs e)
 {
  StopMedia();
  Run(Model.LogoutAsync(Lifetime));
 }
 /// <summary>
 /// Toggles from the resolved theme, so Default that resolves to dark switches to Light.
 /// </summary>
 void Theme_Click(object s,RoutedEventArgs e)=>ApplyTheme(Root.ActualTheme==ElementTheme.Dark?"Light":"Dark");
 void Help_Click(object s,RoutedEventArgs e)=>OpenUrl("https://help.example/launcher/");
 void Forum_Click(object s,RoutedEventArgs e)=>OpenUrl("https://forum.example");
 void OpenPublicUpdates_Click(object s,RoutedEventArgs e)
 {
  FooterSettingsButton.Flyout?.Hide();
  _publicUpdatesRequested=true;
  State();
  Run(RefreshUpdatesAsync(false));
 }
 void ClosePublicUpdates_Click(object s,RoutedEventArgs e){_publicUpdatesRequested=false;State();}
 internal void OpenLogs()=>Process.Start(new ProcessStartInfo("explorer.exe"){UseShellExecute=true,ArgumentList={Model.Services.Configuration.LogRoot}});
 /// <summary>
 /// Text is redacted before it reaches the dialog.
 /// </summary>
 internal Task MessageAsync(string title,string text,InfoBarSeverity severity=InfoBarSeverity.Informational)=>Dialogs.ShowAsync(Root,title,LauncherDiagnostics.RedactText(text,true),severity);
 public void ShowStartupError(Exception e){Notice.Title="Açılış tamamlanamadı";Notice.Message=LauncherUserMessages.FromException(e);Notice.IsOpen=true;}
 async void Closing(AppWindow sender,AppWindowClosingEventArgs e)
 {
  if(_closing)return;
  // The close is cancelled until teardown finishes; the later Close() passes through because
  // _closing is then set.
  e.Cancel=true;
  // Stops a second prompt from opening while one is still awaited.
  if(_closePrompt)return;
  _closePrompt=true;
  try
  {
   if(await KeepWindowOpenAsync())
    return;
  }
  catch(Exception ex)
  {
   // A failed prompt keeps the window open and reports the error.
   Notice.Severity=InfoBarSeverity.Error;
   Notice.Title="Pencere kapatılamadı";
   Notice.Message=LauncherUserMessages.FromException(ex);
   Notice.IsOpen=true;
   return;
  }
  finally{_closePrompt=false;}
  await TeardownAsync();
  Close();
 }
 // Runs once, from Closing or, for a close from code (which raises no Closing), from Closed. From
 // here the teardown is committed. _closing stops the marquee and makes later close events pass
 // straight through.
 async Task TeardownAsync()
 {
  if(_closing)return;
  _closing=true;
  // UI sources, timers and media stop before the lifetime token is cancelled, so nothing new
  // starts while pending work drains.
  Dialogs.CloseAll();
  _tray?.Dispose();
  _tray=null;
  _heartbeat.Stop();
  _clockTimer.Stop();
  _marqueeTimer.Stop();
  StopMedia();
  _lifetime.Cancel();
  Model?.Cancel();
  Model?.Distribution.Cancel();
  _publicUpdates?.Dispose();
  Model?.Services.Reporting.BeginShutdown("NORMAL_CLOSE");
  try
  {
   // Waits for pending tasks, then unhooks model handlers and disposes services; any exception is
   // swallowed and the lifetime source is disposed regardless.
   await LauncherShutdown.CompleteAsync(Task.WhenAll(_pending.ToArray()),async()=>{
    if(Model is not null)
    {
     Model.PropertyChanged-=ModelChanged;
     Model.Distribution.PropertyChanged-=ModelChanged;
     Model.Operations.CollectionChanged-=OperationsChanged;
Model.InstallationFocusRequested-=InstallationFocusRequested;
     foreach(var op in _observedOperations)op.PropertyChanged-=OperationChanged;
     _observedOperations.Clear();
     await Model.Services.DisposeAsync();
    }
   });
  }
  catch(Exception){}
  finally{_lifetime.Dispose();}
 }
 internal static int CountPendingCovers(DependencyObject node)
 {
  var r=0;
  // A hidden or zero-sized element contributes 0 for its whole subtree, so only visible covers
  // count.
  if(node is FrameworkElement fe&&(fe.Visibility!=Visibility.Visible||fe.ActualWidth<=0||fe.ActualHeight<=0))return 0;
  // A cover counts as pending when it has a URL but no decoded image yet.
  if(node is GameCover cover&&!string.IsNullOrWhiteSpace(cover.Url)&&!cover.HasDecodedImage)r=1;
  for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)r+=CountPendingCovers(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i));
  return r;
 }
 /// <summary>
 /// Formats as #AARRGGBB, e.g. opaque red is #FFFF0000; non-solid brushes give null.
 /// </summary>
 internal static string? Rgba(Brush brush)=>brush is SolidColorBrush b?$"#{b.Color.A:X2}{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}":null;
 async Task<JsonElement> WaitForVideoStatusAsync(VideoPlayerView player,bool playing=false)
 {
  // Polls up to 60 times, 250 ms apart (about 15 s). With playing set, it waits for state 1;
  // cancelling Lifetime ends the wait by throwing from the delay.
  for(var attempt=0;attempt<60;attempt++)
  {
   var raw=await player.GetStatusAsync();
   if(raw is not null)
   {
    var status=JsonSerializer.Deserialize<JsonElement>(raw);
    if(!playing||status.GetProperty("state").GetInt32()==1)return status;
   }
   await Task.Delay(250,Lifetime);
  }
  throw new InvalidOperationException("Gerçek oynatıcı durumu alınamadı.");
 }
 /// <summary>
 /// Throws with the given reason when the condition is false.
 /// </summary>
 internal static void Ok(bool ok,string why){if(!ok)throw new InvalidOperationException(why);}
 /// <summary>
 /// The file name is the lowercase hex SHA-256 of url|sha|revision, so a change to any part yields
 /// a new cache file.
 /// </summary>
 string CoverCachePath(string url,string sha,string revision)=>Path.Combine(Model.Services.Configuration.CacheRoot,"Images",Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url+"|"+sha+"|"+revision)))+".img");
}
