/*
 * Shows supporters as a grid of cards whose column count follows the control's width. The
 * constructor keeps enabled, publicly shown entries in display order. RenderCards rebuilds the
 * cards and labels, then calls ArrangeCards, which also runs on every resize. The show-more button
 * flips `_expanded` and re-renders. The capture members wait for avatars, press the button through
 * automation, and measure each card, throwing when bounds or overlaps break the layout limits.
 */
using System.CodeDom.Compiler;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EVVETEC.Shared.Models;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class ContributorModule
{
    private readonly SupporterDefinition[] _people;
    private readonly Action<string> _open;
    private bool _expanded;
    private const int PreviewLimit = 10;
    private int _capacityColumns;
    private int _columns;
    internal int TotalCount => _people.Length;
    internal int DisplayedCount => Cards.Children.Count;
    /// <summary>
    /// Waits until every displayed card's AvatarReady task completes. It fails with a timeout after
    /// 25 seconds, or earlier if the token is cancelled.
    /// </summary>
    internal async Task WaitForAvatarsForCapture(CancellationToken token) =>
        await Task.WhenAll(Cards.Children.OfType<ContributorCard>().Select(static card => card.AvatarReady))
            .WaitAsync(TimeSpan.FromSeconds(25), token);

    internal ContributorModule(IEnumerable<SupporterDefinition> people, Action<string> open)
    {
        InitializeComponent();
        _open = open;
        // Filtering happens once, so TotalCount, the count label and the show-more text all count
        // only visible entries.
        _people = people.Where(p => p.Enabled && p.DisplayPublicly).OrderBy(p => p.DisplayOrder).ToArray();
        // Resizing only re-lays out the existing cards. Changing which cards exist goes through
        // RenderCards.
        SizeChanged += (_, _) => ArrangeCards();
        RenderCards();
    }

    private void RenderCards()
    {
        Cards.Children.Clear();
        var index = 0;
        // Only the first PreviewLimit entries get cards while collapsed. The running index is
        // handed to each card.
        foreach (var p in _people.Take(_expanded ? int.MaxValue : PreviewLimit)) Cards.Children.Add(new ContributorCard(p, _open, index++));
        var empty = _people.Length == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        CountLabel.Visibility = Cards.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        CountLabel.Text = _people.Length + " katkıcı";
        // The button appears only with more than ten entries. With 14, the collapsed text names 4
        // more.
        ShowMoreButton.Visibility = _people.Length > PreviewLimit ? Visibility.Visible : Visibility.Collapsed;
        ShowMoreButton.Content = _expanded ? "Daha az göster" : "Diğer " + (_people.Length - PreviewLimit) + " katkıcıyı göster";
        ArrangeCards();
    }
    private void ArrangeCards()
    {
        // Below 620 px the header switches to a compact form without the icon column.
        var compact = ActualWidth < 620;
        HeaderScene.Height = compact ? 128 : 108;
        HeaderIconColumn.Width = new GridLength(compact ? 0 : 48);
        HeaderIcon.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        HeaderLayout.ColumnSpacing = compact ? 0 : 16;
        Heading.FontSize = compact ? 18 : 21;
        var available = Math.Max(0, ActualWidth - 16);
        // With no measured width or no cards, the grid is left as it was, but the header settings
        // above still apply.
        if (available < 1 || Cards.Children.Count == 0) return;
        // Example: an ActualWidth of 1000 gives 984 available, so capacity is 4 columns.
        _capacityColumns = available >= 1200 ? 5 : available >= 950 ? 4 : available >= 700 ? 3 : available >= 470 ? 2 : 1;
        _columns = Math.Min(Cards.Children.Count, _capacityColumns);
        // Card width comes from capacity, not from the card count, so a short last batch keeps
        // full-size cards. With 984 available: min(320, (984 − 36) / 4) = 237. With 3 cards the
        // grid is 3 × 237 + 24 = 735 wide.
        var width = Math.Min(320d, (available - 12 * (_capacityColumns - 1)) / _capacityColumns);
        Cards.Width = width * _columns + 12 * (_columns - 1);
        Cards.ColumnDefinitions.Clear(); Cards.RowDefinitions.Clear();
        for (var i = 0; i < _columns; i++) Cards.ColumnDefinitions.Add(new() { Width = new GridLength(width) });
        // Ceiling division. 7 cards in 3 columns give 3 rows.
        for (var i = 0; i < (Cards.Children.Count + _columns - 1) / _columns; i++) Cards.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (var i = 0; i < Cards.Children.Count; i++) { Grid.SetColumn((FrameworkElement)Cards.Children[i], i % _columns); Grid.SetRow((FrameworkElement)Cards.Children[i], i / _columns); }
    }
    private void ShowMore_Click(object sender, RoutedEventArgs args) { _expanded = !_expanded; RenderCards(); }
    internal void MarkControlledSample() =>
        Description.Text = "KONTROLLÜ GÖRSEL ÖRNEK · İsimler ve roller örnektir; gerçek ekip kaydı değiştirilmedi.";
    internal void InvokeMoreForCapture() =>
        ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(ShowMoreButton)
            .GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
    internal object CheckLayoutForCapture()
    {
        UpdateLayout();
        var cards = new List<Windows.Foundation.Rect>();
        foreach (FrameworkElement card in Cards.Children)
        {
            var point = card.TransformToVisual(this).TransformPoint(default);
            var rect = new Windows.Foundation.Rect(point.X, point.Y, card.ActualWidth, card.ActualHeight);
            // Each card must lie inside the control and be 180–320 px wide and at least 75 px
            // tall, with 0.5 px tolerance on the outer limits.
            if (rect.X < 0 || rect.Right > ActualWidth + 0.5 || rect.Width > 320.5 || rect.Width < 180 || rect.Height < 75)
                throw new InvalidOperationException("Katkıcı kartı sınırları hatalı.");
            foreach (var old in cards)
                if (rect.Left < old.Right - 0.5 && rect.Right > old.Left + 0.5 && rect.Top < old.Bottom - 0.5 && rect.Bottom > old.Top + 0.5)
                    throw new InvalidOperationException("Katkıcı kartları örtüşüyor.");
            cards.Add(rect);
        }
        // Rows are estimated for a full collapsed preview of ten cards, whatever the actual count,
        // e.g. 3 rows at capacity 4.
        var rows = (int)Math.Ceiling(PreviewLimit / (double)Math.Max(1, _capacityColumns));
        var height = HeaderScene.ActualHeight + CountLabel.ActualHeight + 40 + rows * (cards.Count == 0 ? 88 : cards.Max(rect => rect.Height)) + 12 * Math.Max(0, rows - 1);
        return new { Total = TotalCount, Displayed = DisplayedCount, WithImage = Cards.Children.OfType<ContributorCard>().Count(card => card.HasForumAvatar), Columns = _columns, CapacityColumns = _capacityColumns, Rows = rows, Height = height, SizeStatus = "Gerçek kart ölçüsünden yerleşim hesabı; uydurma kişi oluşturulmadı", Width = ActualWidth, Rects = cards, Empty = EmptyState.Visibility == Visibility.Visible, Expanded = _expanded };
    }
}
