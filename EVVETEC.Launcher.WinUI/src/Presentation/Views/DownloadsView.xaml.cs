/*
 * Shows the launcher's operations as a searchable, filterable queue, with a detail panel for the
 * selected one. The constructor subscribes to the model's collection and property events and to
 * each operation's PropertyChanged. Any of these can call RefreshRows, which rebuilds the visible
 * list in place, keeps or picks a selection, updates the filter counts, and then redraws the
 * details and layout. A change of selection moves a single Progress subscription to the new
 * operation, so that its Revision changes redraw the details. Dispose detaches every one of these
 * handlers.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.ComponentModel; using System.Linq; using System.Threading.Tasks;
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Controls.Primitives; using Microsoft.UI.Xaml.Media; using EVVETEC.Application; using EVVETEC.Launcher.WinUI.Presentation.Components;
namespace EVVETEC.Launcher.WinUI.Presentation.Views;
public sealed partial class DownloadsView:UserControl,IDisposable
{
 /// <summary>
 /// _observed records which operations have OperationStateChanged attached, so each is hooked once
 /// and can be unhooked later; _logRows tracks loaded event rows so their widths can follow the
 /// list.
 /// </summary>
 readonly ShellWindow _shell;readonly LauncherViewModel _model;readonly HashSet<LauncherOperation> _observed=[];readonly HashSet<Grid> _logRows=[];
 private readonly ObservableCollection<LauncherOperation> _rows=new();
 /// <summary>
 /// _statusColor remembers the colour string last applied, so a new brush is built only when the
 /// selected operation's colour changes.
 /// </summary>
 private string _statusColor;private LauncherOperation _selected;private string _filter = "all";
 internal DownloadsView(ShellWindow shell,LauncherViewModel model){InitializeComponent();_shell=shell;_model=model;DataContext=model;Queue.ItemsSource=_rows;Empty.PrimaryRequested+=()=>_shell.Navigate("catalog");model.Operations.CollectionChanged+=OperationsChanged;model.PropertyChanged+=ModelChanged;ObserveOperations();SizeChanged+=(_,_)=>ArrangePanels();RefreshRows();}
 public void Dispose(){_model.Operations.CollectionChanged-=OperationsChanged;_model.PropertyChanged-=ModelChanged;foreach(var operation in _observed)operation.PropertyChanged-=OperationStateChanged;_observed.Clear();if(_selected is not null)_selected.PropertyChanged-=Progress;}
 private void ArrangePanels()
 {
  // The layout becomes compact below 900 wide and low below 700 high.
  var compact=ActualWidth<900;var low=ActualHeight<700;
  SearchColumn.Width=new(compact?180:240);Search.Height=Search.MinHeight=low?36:44;
  // The details column is hidden while nothing is selected; otherwise it takes half of the width
  // less 36, clamped to 360..480. At 1000 wide, (1000-36)*.5 = 482 becomes 480; at 700 wide, 332
  // becomes 360.
  DetailsColumn.Width=new(_selected is null?0:Math.Clamp((ActualWidth-36)*.5,360,480));DetailsLayout.RowSpacing=low?4:8;SelectedDialHost.Width=SelectedDialHost.Height=low?96:112;ShowProgressButton.Height=ShowProgressButton.MinHeight=low?38:44;ShowProgressButton.FontSize=compact?12:14;ShowProgressButton.Padding=new(8,4,8,4);
  foreach(var child in Filters.Children.OfType<ToggleButton>()){child.FontSize=compact?11:13;child.Padding=new(compact?6:12,6,compact?6:12,6);child.Height=child.MinHeight=low?36:44;}
 }
 /// <summary>
 /// Rows narrower than 420 get a 76-wide first column, wider ones 112.
 /// </summary>
 private void QueueRow_SizeChanged(object sender,SizeChangedEventArgs args){if(sender is Grid grid)grid.ColumnDefinitions[0].Width=new(args.NewSize.Width<420?76:112);}
 /// <summary>
 /// Each row is 16 narrower than the list and never negative.
 /// </summary>
 private void EventRow_Loaded(object sender,RoutedEventArgs args){if(sender is Grid row){_logRows.Add(row);row.Width=Math.Max(0,EventList.ActualWidth-16);}}
 private void EventRow_Unloaded(object sender,RoutedEventArgs args){if(sender is Grid row)_logRows.Remove(row);}
 private void EventList_SizeChanged(object sender,SizeChangedEventArgs args){foreach(var row in _logRows)row.Width=Math.Max(0,args.NewSize.Width-16);}
 private void ObserveOperations()
 {
  // Unhooks operations that have left the model. ToArray is needed so that the set is not changed
  // while it is being enumerated.
  foreach(var operation in _observed.Where(o=>!_model.Operations.Contains(o)).ToArray()){operation.PropertyChanged-=OperationStateChanged;_observed.Remove(operation);}
  // HashSet.Add returns false for an operation that is already observed, which prevents a second
  // subscription.
  foreach(var operation in _model.Operations)if(_observed.Add(operation))operation.PropertyChanged+=OperationStateChanged;
 }
 private void OperationsChanged(object sender,System.Collections.Specialized.NotifyCollectionChangedEventArgs args){ObserveOperations();RefreshRows();}
 private void ModelChanged(object sender,PropertyChangedEventArgs args){if(args.PropertyName==nameof(LauncherViewModel.IsBusy))UpdateDetail();}
 /// <summary>
 /// Only Step and Active changes rebuild the rows; other property changes leave the list as it is.
 /// </summary>
 private void OperationStateChanged(object sender,PropertyChangedEventArgs args){if(args.PropertyName is nameof(LauncherOperation.Step) or nameof(LauncherOperation.Active))RefreshRows();}
 internal void RefreshRows()
 {
  // Download means an active job at step 0, install means an active job at step 1 or 2, and
  // completed means a successful job. The counts set below use the same rules.
  var rows=_model.Operations.Where(o=>o.Title.Contains(Search.Text,StringComparison.CurrentCultureIgnoreCase)).Where(o=>_filter switch{"download"=>o.Active&&o.Step==0,"install"=>o.Active&&o.Step is 1 or 2,"completed"=>o.Successful,_=>true}).ToArray();
  // The counts cover every operation and ignore the search text.
  All.Content=$"Tümü ({_model.Operations.Count})";Downloading.Content=$"İndirilenler ({_model.Operations.Count(o=>o.Active&&o.Step==0)})";Installing.Content=$"Kurulumda ({_model.Operations.Count(o=>o.Active&&o.Step is 1 or 2)})";Completed.Content=$"Tamamlananlar ({_model.Operations.Count(o=>o.Successful)})";
  // The selection is captured before the list is edited, because removing or moving rows can raise
  // Operation_Changed, which replaces _selected.
  var selected=_selected;
  // Rows are removed from the end so that the remaining indexes stay valid.
  for(var i=_rows.Count-1;i>=0;i--)if(!rows.Contains(_rows[i]))_rows.RemoveAt(i);
  // Aligns _rows with the result without resetting it. For _rows [A,B] and result [B,A], at i=0 B
  // is found at index 1 and moved to 0, leaving [B,A].
  for(var i=0;i<rows.Length;i++)if(i>=_rows.Count||!ReferenceEquals(_rows[i],rows[i])){var current=_rows.IndexOf(rows[i]);if(current>=0)_rows.Move(current,i);else _rows.Insert(i,rows[i]);}
  // The previous selection is kept if it is still visible; otherwise the first row is chosen, or
  // null when nothing matches.
  var next=rows.Contains(selected)?selected:rows.FirstOrDefault();if(!ReferenceEquals(Queue.SelectedItem,next))Queue.SelectedItem=next;
  Empty.Visibility=rows.Length==0?Visibility.Visible:Visibility.Collapsed;
  if(_shell.CurrentPage=="downloads")_shell.SetPageFooter(null);
  UpdateDetail();ArrangePanels();
 }
 internal void FocusOperation(LauncherOperation operation)
 {
  // Clears the filter and the search first so that the operation is in the list before it is
  // selected and scrolled to.
  if(!_model.Operations.Contains(operation))return;_filter="all";foreach(var button in Filters.Children.OfType<ToggleButton>())button.IsChecked=(button.Tag?.ToString()==_filter);Search.Text="";RefreshRows();Queue.SelectedItem=operation;Queue.ScrollIntoView(operation);
 }
 private void Operation_Changed(object sender,SelectionChangedEventArgs args)
 {
  // Returns when the selection has not changed. Otherwise it moves the Progress handler, so only
  // the selected operation is watched.
  if(ReferenceEquals(_selected,Queue.SelectedItem))return;if(_selected is not null)_selected.PropertyChanged-=Progress;_selected=Queue.SelectedItem as LauncherOperation;if(_selected is not null)_selected.PropertyChanged+=Progress;EventList.ItemsSource=_selected?.Events;UpdateDetail();ArrangePanels();
 }
 private void Progress(object sender,PropertyChangedEventArgs args){if(args.PropertyName==nameof(LauncherOperation.Revision))UpdateDetail();}
 private void UpdateDetail()
 {
  SelectedDetail.Visibility=_selected is null?Visibility.Collapsed:Visibility.Visible;
  if(_selected is null){CancelButton.Visibility=Visibility.Collapsed;return;}
  SelectedTitle.Text=_selected.Title;ToolTipService.SetToolTip(SelectedTitle,_selected.Title);
  SelectedStage.Text=_selected.StageText;ToolTipService.SetToolTip(SelectedStage,_selected.StageText);
  // Reads StatusColor as "#RRGGBB" with full alpha: "#1E90FF" gives red 30, green 144, blue 255.
  if(_statusColor!=_selected.StatusColor){_statusColor=_selected.StatusColor;var brush=new SolidColorBrush(Windows.UI.Color.FromArgb(255,Convert.ToByte(_statusColor[1..3],16),Convert.ToByte(_statusColor[3..5],16),Convert.ToByte(_statusColor[5..7],16)));SelectedStage.Foreground=brush;SelectedProgress.Foreground=brush;}
  SelectedPercentage.Text=_selected.PercentageText;SelectedDial.Value=_selected.Percentage;SelectedDial.Caption=_selected.StageText;SelectedDialHost.Visibility=_selected.ShowsPercentage?Visibility.Visible:Visibility.Collapsed;SelectedSteps.Step=_selected.Step;SelectedSteps.Completed=_selected.Successful;SelectedProgress.Value=_selected.Percentage;SelectedProgress.IsIndeterminate=_selected.IsIndeterminate;SelectedProgress.Visibility=_selected.ShowsProgress?Visibility.Visible:Visibility.Collapsed;
  // Cancel is shown only while the selected operation is active and the model is busy.
  SelectedBytes.Text="Aktarım: "+_selected.BytesText;SelectedSpeed.Text="Hız: "+_selected.SpeedText;SelectedRemaining.Text="Kalan: "+_selected.RemainingText;SelectedStarted.Text="Başlangıç: "+_selected.StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");SelectedMessage.Text=_selected.Message;ToolTipService.SetToolTip(SelectedMessage,_selected.Message);CancelButton.Visibility=_selected.Active&&_model.IsBusy?Visibility.Visible:Visibility.Collapsed;
  ForumActions.Visibility=_selected.CanRecheckReply?Visibility.Visible:Visibility.Collapsed;
 }
 private void Filter_Click(object sender,RoutedEventArgs args){
  // Each filter button's Tag must match one of the keys in RefreshRows; any other value shows
  // everything.
  _filter=((FrameworkElement)sender).Tag.ToString()!;
  foreach(var button in Filters.Children.OfType<ToggleButton>())button.IsChecked=(button.Tag?.ToString()==_filter);
  RefreshRows();
 }
 /// <summary>
 /// The null check covers text events raised before the constructor assigns _model.
 /// </summary>
 private void Search_Changed(object sender,Microsoft.UI.Xaml.Controls.TextChangedEventArgs args){if(_model!=null)RefreshRows();}
 private void Cancel_Click(object sender,RoutedEventArgs args)=>_model.Cancel();
 /// <summary>
 /// The dialog receives the model's Cancel so that it can stop the operation.
 /// </summary>
 private void ProgressDialog_Click(object sender,RoutedEventArgs args){if(_selected is not null)_shell.Run(Dialogs.ShowOperationAsync(this,_selected,_model.Cancel));}
 private void Forum_Click(object sender,RoutedEventArgs args)=>_shell.OpenUrl(_selected?.ForumUrl);
 /// <summary>
 /// Does nothing while busy or without a game id. It loads the game's detail, checks the forum only
 /// if the detail still belongs to that id, and then reports either the forum info or the model
 /// status.
 /// </summary>
 private void Recheck_Click(object sender,RoutedEventArgs args){var operation=_selected;if(operation is null||!operation.CanRecheckReply||operation.GameId is not {} id||_model.IsBusy)return;_shell.Run(RecheckAsync());async Task RecheckAsync(){operation.SetRecheckResult("Forum yorumunuz sunucudan yeniden denetleniyor…");await _model.OpenDetailAsync(id,_shell.Lifetime);if(_model.Detail?.GameId==id)await _model.CheckForumAsync(_shell.Lifetime);operation.SetRecheckResult(_model.Detail?.GameId==id?_model.ForumInfo:_model.Status);}}
}
