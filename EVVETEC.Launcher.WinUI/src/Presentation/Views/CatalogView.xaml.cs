using System;
using System.Linq;
using Microsoft.UI.Xaml;

namespace EVVETEC.Launcher.WinUI.Presentation.Views {
    
    public sealed partial class CatalogView : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.IDisposable {

        private global::Microsoft.UI.Xaml.Controls.ScrollViewer _scrollProbe;

        private readonly ShellWindow _shell;

        private readonly EVVETEC.Application.LauncherViewModel _model;

        private double _lastWidth;

        // SortBox's items in order: Önerilen, Ada göre, Son güncellenen.
        private static readonly EVVETEC.Shared.Models.CatalogDiscoverySortMode[] SortModes=[EVVETEC.Shared.Models.CatalogDiscoverySortMode.Popularity,EVVETEC.Shared.Models.CatalogDiscoverySortMode.Alphabetical,EVVETEC.Shared.Models.CatalogDiscoverySortMode.RecentlyUpdated];

        public void Dispose()
        {
            _model.PropertyChanged-=Changed;
            if (_scrollProbe!=null)
            _scrollProbe.ViewChanged-=ScrollProbeChanged;
        }

        internal CatalogView(ShellWindow shell,EVVETEC.Application.LauncherViewModel model)
        {
            InitializeComponent();
            _shell=shell;
            _model=model;
            DataContext=model;
            SortBox.SelectedIndex=Math.Max(0,Array.IndexOf(SortModes,_model.Sort));
            GameList.ItemsSource=model.Games;GameGrid.ItemsSource=model.Games;
            _model.PropertyChanged+=Changed;
            NoResults.PrimaryRequested+=EmptyAction;
            NoResults.SecondaryRequested+=()=>_shell.OpenUrl("https://evvetec.example");
            SizeChanged+=(_,_)=>ArrangeCatalog();RefreshEmpty();
        }
        void ArrangeCatalog(){var compact=ActualWidth<1080||_model.Services.Settings.Value.CompactView;var messageShown=NoResults.Visibility==Microsoft.UI.Xaml.Visibility.Visible||EmptySearchRequestCard.Visibility==Microsoft.UI.Xaml.Visibility.Visible;
            Layout.RowDefinitions[0].Height=new Microsoft.UI.Xaml.GridLength(messageShown?0:compact?200:304);HeroBenefits.Visibility=compact?Microsoft.UI.Xaml.Visibility.Collapsed:Microsoft.UI.Xaml.Visibility.Visible;HeroContent.Margin=compact?new Microsoft.UI.Xaml.Thickness(28,62,28,0):new Microsoft.UI.Xaml.Thickness(50,118,28,0);Microsoft.UI.Xaml.VisualStateManager.GoToState(this,compact?"Compact":"Wide",true);}
        void Changed(object s,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName is "CountText" or nameof(EVVETEC.Application.LauncherViewModel.IsEmptySearchResult) or nameof(EVVETEC.Application.LauncherViewModel.EmptySearchQueryLabel))RefreshEmpty();}
        void RefreshEmpty(){var requestOnly=_model.IsEmptySearchResult;EmptySearchRequestCard.Visibility=requestOnly?Microsoft.UI.Xaml.Visibility.Visible:Microsoft.UI.Xaml.Visibility.Collapsed;NoResults.Visibility=!requestOnly&&_model.Games.Count==0?Microsoft.UI.Xaml.Visibility.Visible:Microsoft.UI.Xaml.Visibility.Collapsed;HeroRegion.Visibility=_model.Games.Count==0?Microsoft.UI.Xaml.Visibility.Collapsed:Microsoft.UI.Xaml.Visibility.Visible;ArrangeCatalog();
            if(requestOnly){EmptySearchDescription.Text=_model.EmptySearchQueryLabel+" için EVVETEC Yama Merkezi'nde Türkçe yama isteği açabilir veya mevcut isteğe oy verebilirsiniz.";return;}
            NoResults.Kind=_model.TotalCount==0?EVVETEC.Launcher.WinUI.Presentation.Components.CinematicStateKind.EmptyCatalog:EVVETEC.Launcher.WinUI.Presentation.Components.CinematicStateKind.SearchNotFound;if(_model.TotalCount==0){NoResults.PrimaryText="Kataloğu Yenile";NoResults.SecondaryText="EVVETEC Forumu";return;}NoResults.Heading=string.IsNullOrWhiteSpace(_model.Query)?"Bu filtrede oyun bulunamadı":$"“{new string(_model.Query.Take(100).ToArray())}” için sonuç bulunamadı";NoResults.Description="Farklı bir anahtar kelime veya filtreyle tekrar deneyin.";}
        void EmptyAction(){if(_model.TotalCount==0){_shell.Refresh();return;}
            Clear_Click(this,new Microsoft.UI.Xaml.RoutedEventArgs());
            SearchBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }
        void OpenPatchRequest_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e) => _shell.OpenUrl(_model.EmptySearchRequestUrl);
        void HomeHeroSponsor_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e)
        {var card=_model.HomeHeroSponsor;if(card is null)return;_shell.Run(_model.ClickSponsorAsync(card,_shell.Lifetime));_shell.OpenUrl(card.TargetUrl);}
        void CatalogSponsor_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e)
        {var card=_model.CatalogSponsor;if(card is null)return;_shell.Run(_model.ClickSponsorAsync(card,_shell.Lifetime));_shell.OpenUrl(card.TargetUrl);}
        void Search_Changed(object s,Microsoft.UI.Xaml.Controls.TextChangedEventArgs e){if(_model!=null)_model.Query=SearchBox.Text;}
        void Filter_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e){_model.AvailabilityFilter=((Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)s).Tag.ToString()!;AllFilter.IsChecked=_model.AvailabilityFilter=="Tümü";LocalInstalledFilter.IsChecked=_model.AvailabilityFilter=="Yüklü";InstalledFilter.IsChecked=_model.AvailabilityFilter=="Kurulu";ReadyFilter.IsChecked=_model.AvailabilityFilter=="İndirilebilir";}
        void Sort_Changed(object s,Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e){if(_model!=null)_model.Sort=SortModes[Math.Max(0,SortBox.SelectedIndex)];}
        void View_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e){bool list=((FrameworkElement)s).Tag.ToString()=="list";GameGrid.Visibility=list?Microsoft.UI.Xaml.Visibility.Collapsed:Microsoft.UI.Xaml.Visibility.Visible;GameList.Visibility=list?Microsoft.UI.Xaml.Visibility.Visible:Microsoft.UI.Xaml.Visibility.Collapsed;ListMode.IsChecked=list;GridMode.IsChecked=!list;}
        void Grid_Loaded(object s,Microsoft.UI.Xaml.RoutedEventArgs e){MeasureCards();
            if(!_shell.NativeDiagnosticsEnabled)return;DispatcherQueue.TryEnqueue(()=>{_scrollProbe=FindScrollViewer(GameGrid);
                if(_scrollProbe!=null)_scrollProbe.ViewChanged+=ScrollProbeChanged;
                _shell.PublishScrollBoundsForQa(GameGrid);});
        }
        async void ScrollProbeChanged(object sender,Microsoft.UI.Xaml.Controls.ScrollViewerViewChangedEventArgs e){
            await System.Threading.Tasks.Task.Delay(100);
            if(_shell.NativeDiagnosticsEnabled)_shell.PublishScrollBoundsForQa(GameGrid);
        }
        void Grid_SizeChanged(object s,Microsoft.UI.Xaml.SizeChangedEventArgs e){if(Math.Abs(e.NewSize.Width-e.PreviousSize.Width)>1)MeasureCards();}
        void MeasureCards(){var width=GameGrid.ActualWidth;
            if(width<220||Math.Abs(width-_lastWidth)<1||GameGrid.ItemsPanelRoot is not Microsoft.UI.Xaml.Controls.ItemsWrapGrid grid)return;
            _lastWidth=width;int columns=Math.Clamp((int)((width-12)/242),1,6);
            double itemWidth=Math.Floor((width-12)/columns);
            grid.ItemWidth=itemWidth;
            grid.ItemHeight=Math.Ceiling((itemWidth-18)*.8+94);
        }
        void Game_Click(object s,Microsoft.UI.Xaml.Controls.ItemClickEventArgs e){if(e.ClickedItem is EVVETEC.Application.GameCard c)_shell.Run(_shell.OpenGameAsync(c));}
        void Details_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e){if(((FrameworkElement)s).Tag is EVVETEC.Application.GameCard c)_shell.Run(_shell.OpenGameAsync(c));}
        void Topic_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e){if(((FrameworkElement)s).Tag is EVVETEC.Application.GameCard c)_shell.OpenTopic(c);} void Refresh_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e)=>_shell.Refresh();
        void Clear_Click(object s,Microsoft.UI.Xaml.RoutedEventArgs e){SearchBox.Text="";_model.Query="";_model.Filter="Tümü";_model.AvailabilityFilter="Tümü";AllFilter.IsChecked=true;LocalInstalledFilter.IsChecked=InstalledFilter.IsChecked=ReadyFilter.IsChecked=false;}
        internal void SetSearch(string query){SearchBox.Text=query;_model.Query=query;} internal void ScrollForCapture(double fraction){var scroll=FindScrolls(GameGrid);scroll?.ChangeView(null,scroll.ScrollableHeight*fraction,null,true);}
        internal static Microsoft.UI.Xaml.Controls.ScrollViewer FindScrollViewer(Microsoft.UI.Xaml.DependencyObject node){if(node is Microsoft.UI.Xaml.Controls.ScrollViewer result)return result;
            for(int i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++){var found=FindScrollViewer(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i));if(found!=null)return found;}return null;}
        internal static Microsoft.UI.Xaml.Controls.ScrollViewer FindScrolls(Microsoft.UI.Xaml.DependencyObject node){if(node is Microsoft.UI.Xaml.Controls.ScrollViewer result)return result;
            for(int i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++){var c=FindScrolls(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i));if(c!=null)return c;}return null;}
    }
}
