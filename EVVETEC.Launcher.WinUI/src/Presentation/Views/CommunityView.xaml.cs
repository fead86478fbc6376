/*
 * Builds a community page from the view model's games that have a forum and are accessible,
 * turning each into a topic that is filtered by the search text, sorted by views or replies, and
 * shown either as a short preview or as the full list, next to one featured topic. RefreshTopics
 * rebuilds all of this state. It runs from the constructor, when the model's CountText changes,
 * and when search, sort or the show-more toggle changes. Clicking a topic loads its detail through
 * the model and then opens a forum dialog. When the QA switch is on, JSON snapshots are written
 * under QaOutput.Root, and links are recorded there instead of being opened.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EVVETEC.Application;
using EVVETEC.Shared.Branding;
using EVVETEC.Shared.Models;

namespace EVVETEC.Launcher.WinUI.Presentation.Views;

public sealed partial class CommunityView : Microsoft.UI.Xaml.Controls.UserControl, IDisposable
{
    private readonly ShellWindow _shell;
    private readonly LauncherViewModel _model;
    /// <summary>
    /// The card chosen as featured by the last RefreshTopics; Featured_Click opens this card.
    /// </summary>
    private GameCard? _featured;
    /// <summary>
    /// Chooses between the full list and the first PreviewCount topics; search and sort changes
    /// reset it to false, and MoreTopics toggles it.
    /// </summary>
    private bool _allTopics;
    private const int PreviewCount = 5;
    /// <summary>
    /// True only when shell diagnostics are enabled and a test environment variable equals "1".
    /// </summary>
    private bool CommunityQa => _shell.NativeDiagnosticsEnabled && Environment.GetEnvironmentVariable("EVVETEC_TEST_COMMUNITY") == "1";
    private void PublishCommunityQa()
    {
        if (!CommunityQa || !IsLoaded) return;
        // Recomputed from the model, so Topics lists every accessible forum topic regardless of
        // search, while Visible lists what the list control currently shows.
        var topics = _model.AllGames.Where(c=>c.HasForum&&c.Entry.IsAccessible).Select(c=>new CommunityTopic(c));
        var state = new
        {
            Search = Search.Text,
            Sort = TopicSort.SelectedIndex == 1 ? "replies" : "views",
            AllTopics = _allTopics,
            Topics = topics.Select(t => new { t.Card.Id, t.Title, t.ReplyCount, t.ViewCount }).ToArray(),
            Visible = Topics.Items.Cast<CommunityTopic>().Select(t => new { t.Card.Id, t.Title, t.ReplyCount, t.ViewCount, t.Replies, t.Views }).ToArray(),
            FeaturedId = _featured?.Id,
            Reason = FeaturedReason.Text,
            FeaturedVisible = FeaturedCard.Visibility == Microsoft.UI.Xaml.Visibility.Visible,
            PageWidth = ActualWidth,
            ViewportWidth = CommunityScroll.ViewportWidth,
            ExtentWidth = CommunityScroll.ExtentWidth,
            FeaturedHeight = FeaturedCard.ActualHeight
        };
        File.WriteAllText(Path.Combine(QaOutput.Root, "community-state.json"), System.Text.Json.JsonSerializer.Serialize(state));
    }
    private void PublishCommunityTopicQa(GameDefinition game)
    {
        if (CommunityQa) File.WriteAllText(Path.Combine(QaOutput.Root, "community-topic-source.json"), System.Text.Json.JsonSerializer.Serialize(new { id = game.GameId, url = game.ForumUrl, thread = game.ForumThreadId }));
    }
    private void OpenCommunityUrl(string url)
    {
        // Outside QA mode the URL goes to the shell. In QA mode a URL rejected by IsAllowedUrl
        // throws InvalidDataException, and an allowed one is written to a file instead of being
        // opened.
        if (!CommunityQa) _shell.OpenUrl(url);
        else if (!EvvetecBranding.IsAllowedUrl(url)) throw new InvalidDataException("Forum URL politikası reddetti.");
        else File.WriteAllText(Path.Combine(QaOutput.Root, "community-external-link.json"), System.Text.Json.JsonSerializer.Serialize(new { url }));
    }
    /// <summary>
    /// The complete filtered and sorted result of the last refresh; the preview is taken from this
    /// array.
    /// </summary>
    private CommunityTopic[] _ordered = [];
    internal CommunityView(ShellWindow shell,LauncherViewModel model)
    {
        InitializeComponent(); _shell=shell;_model=model;DataContext=model;
        model.PropertyChanged+=ModelChanged;
        Loaded += (_,_) => PublishCommunityQa();
        // Publishing is queued on the dispatcher so it runs after the current size-change handler
        // returns instead of inside it.
        SizeChanged += (_,_) => DispatcherQueue.TryEnqueue(PublishCommunityQa);
        RefreshTopics();
    }
    /// <summary>
    /// Detaches the model handler so later model changes no longer refresh this view.
    /// </summary>
    public void Dispose()=>_model.PropertyChanged-=ModelChanged;

    /// <summary>
    /// Only a CountText change triggers a rebuild; other property changes are ignored.
    /// </summary>
    private void ModelChanged(object? sender, PropertyChangedEventArgs e) { if(e.PropertyName is nameof(_model.CountText)) RefreshTopics(); }

    internal void RefreshTopics()
    {
        var source = _model.AllGames.Where(c => c.HasForum && c.Entry.IsAccessible).Select(c =>
            new CommunityTopic(c)).ToArray();
        bool hasViews = source.Any(t => t.ViewCount is not null); bool hasReplies = source.Any(t => t.ReplyCount is not null);
        // While set, Sort_Changed ignores the SelectedIndex changes made below; otherwise they
        // would reset _allTopics and start a nested refresh.
        _sorting = true;
        ((ComboBoxItem)TopicSort.Items[0]).IsEnabled = hasViews;((ComboBoxItem)TopicSort.Items[1]).IsEnabled = hasReplies;
        TopicSort.Visibility = hasViews || hasReplies ? Visibility.Visible : Visibility.Collapsed;
        // Moves the selection to a usable key. For example, with no view counts but some reply
        // counts, index 0 becomes 1. With neither, the index stays and the box is collapsed.
        if(TopicSort.SelectedIndex == 0 && !hasViews && hasReplies) TopicSort.SelectedIndex = 1;
        if(TopicSort.SelectedIndex == 1 && !hasReplies && hasViews) TopicSort.SelectedIndex = 0;
        _sorting = false;
        // An empty or blank search keeps every title, because Contains with an empty string is
        // true.
        var filtered = source.Where(t =>
            t.Title.Contains(Search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
        // Topics with a count come first, ordered by count descending, and ties break on title.
        // For example, views 120, none and 40 give the order 120, 40, none.
        _ordered = (TopicSort.SelectedIndex == 1
            ? filtered.OrderByDescending(t => t.ReplyCount is not null).ThenByDescending(t => t.ReplyCount)
            : filtered.OrderByDescending(t => t.ViewCount is not null).ThenByDescending(t => t.ViewCount))
            .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToArray();
        Topics.ItemsSource = (_allTopics ? _ordered : _ordered.Take(PreviewCount)).ToArray();
        TopicsEmpty.Visibility = _ordered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;TopicsEmpty.Text=Search.Text.Trim().Length>0?"Bu aramada konu bulunamadı.":"Paylaşılmış ve erişebildiğiniz yama konusu bulunmuyor.";
        MoreTopics.Content = _allTopics ? "Daha az göster" : "Tüm Konuları Göster (" + _ordered.Length + ")";
        // The button appears only above five topics; with 7 topics it reads with "(7)" until
        // expanded.
        MoreTopics.Visibility = _ordered.Length > PreviewCount ? Visibility.Visible : Visibility.Collapsed;
        // The featured topic is picked from the unfiltered source: the highest positive view
        // count, with ties going to the title. If no topic has positive views, it falls back to
        // the first source topic, and it is null only when the source is empty.
        var featured = source.Where(t => (t.ViewCount ?? 0) > 0).OrderByDescending(t => t.ViewCount).ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault() ?? source.FirstOrDefault();
        _featured = featured?.Card;
        // The featured card is hidden whenever a search is active, even when a featured topic
        // exists.
        FeaturedCard.Visibility = _featured is not null && Search.Text.Trim().Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        FeaturedReason.Text = featured?.ViewCount is > 0 ? "EN ÇOK GÖRÜNTÜLENEN YAMA KONUSU" : "TÜRKÇE YAMA KONUSU";
        // Joins only the non-blank reply and view texts, so the metric is empty when neither count
        // exists.
        FeaturedTitle.Text = featured?.Title ?? "";FeaturedMetric.Text = string.Join(" · ", new[] { featured?.Replies, featured?.Views }.Where(t => !string.IsNullOrWhiteSpace(t)));
        FeaturedMetric.Visibility = FeaturedMetric.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FeaturedButton.IsEnabled = _featured is not null;
        FeaturedCover.Url = _featured?.Entry.CoverImageUrl; FeaturedCover.Hash = _featured?.Entry.CoverImageSha256; FeaturedCover.Revision = _featured?.Entry.CoverImageRevision;
        DispatcherQueue.TryEnqueue(PublishCommunityQa);
    }
    private void Search_Changed(object s, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Guards events raised before the constructor assigns _model. After the rebuild, the view
        // scrolls to the top without animation.
        if (_model is not null) { _allTopics = false; RefreshTopics(); CommunityScroll.ChangeView(null, 0, null, true); }
    }
    private bool _sorting;
    private void Sort_Changed(object s,Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if(_model is not null && !_sorting) { _allTopics=false;RefreshTopics();}
    }
    private void MoreTopics_Click(object s,RoutedEventArgs e){_allTopics=!_allTopics;RefreshTopics();}
    private void Forum_Click(object s,RoutedEventArgs e)=>OpenCommunityUrl("https://evvetec.example");
    private void Featured_Click(object s,RoutedEventArgs e)
    {
        // The async work is handed to the shell's Run instead of being awaited here.
        if (_featured is not null) _shell.Run(ShowTopicAsync(_featured));
    }
    private void Topic_Click(object s, RoutedEventArgs e)
    {
        // Each topic button carries its GameCard in Tag; anything else is ignored.
        if ((s as FrameworkElement)?.Tag is not GameCard card) return;
        _shell.Run(ShowTopicAsync(card));
    }
    private async Task ShowTopicAsync(GameCard card)
    {
        if (!_model.CanAct) return;
        await _model.OpenDetailAsync(card.Id, _shell.Lifetime);
        // Continues only if loading succeeded, the loaded detail is the clicked card, and the user
        // is still on the community page, so a stale detail or a navigation during the await shows
        // no dialog.
        if (_model is not { HasError: false, Detail.GameId: var id } || id != card.Id || _shell.CurrentPage != "community") return;
        PublishCommunityTopicQa(_model.Detail);
        // Passing OpenCommunityUrl makes the dialog's links go through the same QA and shell path.
        await Dialogs.ShowForumTopicAsync(this, _model.Detail, OpenCommunityUrl);
    }
    private void Header_SizeChanged(object s,Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        // Below 980 pixels the second column collapses to zero and Search moves to row 1, spanning
        // three columns; otherwise it sits in the 320-wide column 1.
        bool narrow = e.NewSize.Width < 980;
        CommunityHeader.ColumnDefinitions[1].Width = new(narrow ? 0 : 320);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(Search, narrow ? 1 : 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(Search, narrow ? 0 : 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(Search, narrow ? 3 : 1);
    }
    private void TopicHeader_SizeChanged(object s,Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        // Below 580 pixels the sort box drops to row 1 across both columns; otherwise it takes the
        // 220-wide column 1.
        bool stack = e.NewSize.Width < 580;
        TopicHeader.ColumnDefinitions[1].Width = new(stack ? 0 : 220);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(TopicSort, stack ? 1 : 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(TopicSort, stack ? 0 : 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(TopicSort, stack ? 2 : 1);
    }
    /// <summary>
    /// Wraps a GameCard and derives the display texts, visibilities and sort keys the list binds
    /// to.
    /// </summary>
    internal sealed class CommunityTopic
    {
        public CommunityTopic(GameCard card) { Card = card; }
        public GameCard Card { get; }
        public string Title => Card.Title;
        /// <summary>
        /// A reply count of 0 or less becomes null, so it sorts after counted topics and shows no
        /// text.
        /// </summary>
        public int? ReplyCount => Card.Entry.Discovery.ForumReplyCount > 0 ? Card.Entry.Discovery.ForumReplyCount : null;
        /// <summary>
        /// Unlike replies, a view count of 0 is kept (-1 and below become null), so 0 views still
        /// shows text but is never featured by views.
        /// </summary>
        public int? ViewCount => Card.Entry.Discovery.ForumViewCount is > -1 ? Card.Entry.Discovery.ForumViewCount : null;
        /// <summary>
        /// N0 formats the count with current-culture group separators and no decimals.
        /// </summary>
        public string Replies => ReplyCount is { } count ? $"{count:N0} yanıt" : "";
        public string Views => ViewCount is { } count ? $"{count:N0} görüntülenme" : "";
        public Visibility RepliesVisibility => ReplyCount is null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ViewsVisibility => ViewCount is null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Joins only the non-empty parts, so a topic without counts is named by its title alone.
        /// </summary>
        public string AccessibleName => string.Join(" · ", new[] { Title, Replies, Views }.Where(t => t.Length > 0));
    }
}
