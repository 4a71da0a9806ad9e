/*
 * Runs the main support-request window: a refresh loop keeps the request list, unread counts and
 * the open conversation in sync with the server, and the window handles replies, status changes,
 * new requests and attachments. A DispatcherTimer calls Refresh, which first sends queued offline
 * items, then loads the request list and fetches messages only where needed. Refresh, ShowTicket,
 * MarkSeen and the send paths all share the same ReadState (last seen message, last known update
 * time, drafts), so unread badges and notifications come from one record. `_open` names the
 * request shown on the right, and most rendering reads it. Sends that fail with a transient error
 * go into the Outbox, and the next refresh retries them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalroTra.Core;

namespace CalroTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upload limit per file, checked in AddPath: 20 × 1024 × 1024 = 20,971,520 bytes. A file of
    /// exactly that size is still accepted because the check is strictly greater-than.
    /// </summary>
    private const long MaxFileBytes = 20L * 1024 * 1024;
    /// <summary>
    /// Cap on how many message fetches one Refresh may start for requests whose messages have never
    /// been loaded, so the first refresh after sign-in does not fetch every request.
    /// </summary>
    private const int InitialArticleLoads = 40;

    private readonly App _app;
    private readonly ZammadClient _client;
    private readonly ZUser _me;
    /// <summary>
    /// Backing list for the left-hand panel. It is only read through `_view`, which adds filtering
    /// and sorting.
    /// </summary>
    private readonly ObservableCollection<TicketViewModel> _tickets = new();
    /// <summary>
    /// Per-user persisted state: last seen message per request, last known update time per request,
    /// and reply drafts. It is saved after each refresh and whenever something is marked seen.
    /// </summary>
    private readonly ReadState _state;
    private readonly Outbox _outbox;
    /// <summary>
    /// Default collection view over `_tickets`. Calling Refresh on it re-runs FilterTicket and the
    /// newest-first sort after any change to items or filters.
    /// </summary>
    private readonly ICollectionView _view;
    private readonly DispatcherTimer _poll = new();
    private readonly List<UploadFile> _replyFiles = new();
    private readonly List<UploadFile> _newFiles = new();
    /// <summary>
    /// Downloaded attachment bytes, keyed "ticket/article/attachment". Thumbnails and opening the
    /// file share this cache, so an image shown as a thumbnail opens without a second download.
    /// </summary>
    private readonly Dictionary<string, byte[]> _attachmentCache = new();
    /// <summary>
    /// Request shown in the conversation pane, or null when the empty view or the new-request form
    /// is showing.
    /// </summary>
    private TicketViewModel? _open;
    /// <summary>
    /// `_busy` stops refreshes from overlapping, `_closing` marks a real shutdown rather than
    /// hiding to the tray, `_firstLoad` holds back notifications on the first pass, `_online`
    /// avoids repeated banner toggles, and `_hintShown` limits the tray hint to once.
    /// </summary>
    private bool _busy, _closing, _firstLoad = true, _online = true, _hintShown;

    public MainWindow(App app, ZammadClient client, ZUser me)
    {
        _app = app;
        _client = client;
        _me = me;
        InitializeComponent();

        UserName.Text = me.DisplayName;
        // The data folder must exist before ReadState and Outbox read or create files inside it.
        Directory.CreateDirectory(AppPaths.Data);
        // State and outbox are both keyed by user id, so switching accounts on one machine keeps
        // each user's unread marks and queued messages apart.
        _state = ReadState.Load(AppPaths.State(me.Id));
        _outbox = new Outbox(Path.Combine(AppPaths.Data, "outbox-" + me.Id));
        SysInfoText.Text = "К заявке будут добавлены сведения о компьютере: " + SystemInfo.Line();

        // The filter and sort must be set before ItemsSource is assigned so the list is never
        // shown unfiltered.
        _view = CollectionViewSource.GetDefaultView(_tickets);
        _view.Filter = FilterTicket;
        // Sorts on the nested property path of the wrapped ticket, so the most recently updated
        // request comes first. The order only changes when `_view.Refresh` is called.
        _view.SortDescriptions.Add(new SortDescription("Ticket.UpdatedAt", ListSortDirection.Descending));
        TicketList.ItemsSource = _view;

        // Timer ticks run on the UI thread. The `_busy` check inside Refresh drops a tick that
        // arrives while the previous refresh is still awaiting.
        _poll.Tick += async (_, _) => await Refresh();
        // On activation the poll becomes faster, and the open request is marked seen because the
        // user is now looking at it. Refresh and MarkSeen both skip marking while the window is
        // inactive.
        Activated += (_, _) => { SetPollInterval(); if (_open != null) MarkSeen(_open); };
        Deactivated += (_, _) => SetPollInterval();
        Closing += OnClosing;
        SetPollInterval();
        _poll.Start();

        // The first refresh is queued at Background priority, so it runs after the window's
        // pending layout and render work rather than inside the constructor.
        Dispatcher.BeginInvoke(new Action(async () => await Refresh()), DispatcherPriority.Background);
    }

    /// <summary>
    /// Chooses between the two poll intervals from settings based on whether the window is active.
    /// Changing Interval on a running DispatcherTimer takes effect from that point.
    /// </summary>
    private void SetPollInterval() =>
        _poll.Interval = TimeSpan.FromSeconds(IsActive ? _app.Settings.PollActiveSeconds : _app.Settings.PollBackgroundSeconds);

    // ---------- Refresh ----------

    private async Task Refresh()
    {
        // Timer ticks, the menu, the initial load and SendLogs can all call this. The flag makes
        // any call that arrives mid-refresh a no-op instead of a second parallel pass.
        if (_busy || _closing) return;
        _busy = true;
        try
        {
            // Queued items go first, so replies written offline reach the server before the list
            // is read back. A transient failure here throws and skips the rest of the refresh.
            await FlushOutbox();
            var tickets = await _client.GetTicketsAsync();
            SetOnline(true);
            // Both maps empty means nothing was ever recorded for this user. Every loaded message
            // is then treated as already seen instead of raising a notification for the whole
            // history.
            bool baseline = _state.LastSeenArticle.Count == 0 && _state.KnownUpdatedAt.Count == 0;

            // Counts message fetches in this pass only. It resets on every Refresh, so requests
            // left unloaded this time are picked up by later polls.
            int loads = 0;
            foreach (var t in tickets)
            {
                var vm = _tickets.FirstOrDefault(x => x.Id == t.Id);
                if (vm == null)
                {
                    vm = new TicketViewModel(t);
                    _tickets.Add(vm);
                }

                _state.KnownUpdatedAt.TryGetValue(t.Id, out var known);
                // Never-loaded requests are fetched while under the cap, or always if open. Loaded
                // requests are fetched only when the server's update time differs from the stored
                // one. Example: with 100 new requests, the first refresh loads 40, and the next
                // poll loads the next 40 because the first 40 now have messages and an unchanged
                // time.
                bool needLoad = vm.Articles == null
                    ? (loads < InitialArticleLoads || vm == _open)
                    : known != t.UpdatedAt;
                if (vm.Articles != null && known != t.UpdatedAt) needLoad = true;

                List<ZArticle>? fresh = null;
                if (needLoad)
                {
                    loads++;
                    fresh = await _client.GetArticlesAsync(t.Id);
                    // Highest message id seen before this fetch. It comes from the messages in
                    // memory, or, for a request never loaded in this session, from the persisted
                    // last-seen id. Example: in-memory ids 10, 14, 17 give 17, so only fetched
                    // agent messages with ids 18 and up are notified.
                    long prevMax = vm.Articles?.Select(a => a.Id).DefaultIfEmpty(0L).Max()
                                   ?? _state.LastSeenArticle.GetValueOrDefaultSafe(t.Id);
                    // First-run baseline: mark everything seen without notifying.
                    if (baseline)
                        _state.MarkSeen(t.Id, fresh);
                    else if (!_firstLoad || known != default)
                        NotifyNew(vm, t, fresh.Where(a => a.Id > prevMax && a.FromAgent).ToList());
                    // Stored after the fetch, so a failure on the fetch leaves the old value and
                    // the request is tried again on the next poll.
                    _state.KnownUpdatedAt[t.Id] = t.UpdatedAt;
                }

                // Unread is counted from the fresh messages when fetched, or from the ones already
                // held. Requests never loaded show zero until their messages arrive.
                var arts = fresh ?? vm.Articles;
                vm.Update(t, fresh, arts == null ? 0 : _state.UnreadCount(t.Id, arts));
                // Only the open request is re-rendered, and only when its messages were actually
                // re-fetched.
                if (vm == _open && fresh != null) RenderConversation(keepScroll: false);
            }

            // Requests the server no longer returns are dropped. The list is snapshotted with
            // ToList because the collection is modified inside the loop.
            foreach (var gone in _tickets.Where(x => tickets.All(t => t.Id != x.Id)).ToList())
                _tickets.Remove(gone);

            _view.Refresh();
            // Marking happens after the unread counts were set above, so an open, visible request
            // ends the pass with zero unread.
            if (_open != null && IsActive) MarkSeen(_open);
            _state.Save();
            UpdateUnreadTotal();
            // Cleared only after a pass that succeeds; any exception keeps it set, so the next
            // successful pass still follows first-load rules.
            _firstLoad = false;
        }
        catch (ZammadAuthException ex)
        {
            Log.Warn("auth rejected during refresh", ex);
            // Polling stops before handing over to the app, so no further ticks hit the server
            // with the rejected session.
            _poll.Stop();
            _app.SessionExpired();
        }
        catch (ZammadException ex)
        {
            Log.Warn("refresh", ex);
            // Only transient errors show the offline banner. Other server errors are logged and
            // the list stays as it was.
            if (ex.IsTransient) SetOnline(false);
        }
        catch (Exception ex)
        {
            Log.Error("refresh", ex);
        }
        finally
        {
            _busy = false;
            // The "no requests" text is never shown before the first successful load, so it does
            // not flash while loading.
            ListEmpty.Visibility = _tickets.Count == 0 && !_firstLoad ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void NotifyNew(TicketViewModel vm, ZTicket t, List<ZArticle> fresh)
    {
        // Receives only agent messages newer than the previous maximum id. It notifies once, about
        // the newest of them.
        if (fresh.Count == 0) return;
        // Skipped when the request is open and the window is active, because the user is already
        // looking at it.
        if (vm == _open && IsActive) return; // the user is already looking at it
        var last = fresh.Last();
        string from = string.IsNullOrWhiteSpace(last.From) ? "Поддержка Contoso" : last.From;
        // The message body is converted to plain text and cut to 180 characters for the
        // notification text.
        string preview = TextUtil.Preview(HtmlContent.Parse(last.Body, last.ContentType).PlainText(), 180);
        // The id is copied into a local so the click callback finds the request by id later, even
        // if the list items have been replaced by then.
        long id = t.Id;
        _app.Tray.Notify($"{from} · заявка № {t.Number}", preview, () =>
        {
            _app.ShowMain();
            OpenTicket(id);
        });
    }

    private void SetOnline(bool online)
    {
        // Returns early when nothing changed, so the banner and the online/offline log line change
        // only on real transitions.
        if (_online == online) return;
        _online = online;
        OfflineBanner.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
        Log.Info(online ? "online" : "offline");
    }

    private void UpdateUnreadTotal()
    {
        // The total is the sum of per-request badges. It drives both the tray icon count and the
        // window title suffix.
        int n = _tickets.Sum(t => t.Unread);
        _app.Tray.SetUnread(n);
        Title = n > 0 ? $"Contoso Desk ({n})" : "Contoso Desk";
    }

    // ---------- List ----------

    private bool FilterTicket(object o)
    {
        // Called by the collection view for every item on each `_view.Refresh`.
        var t = (TicketViewModel)o;
        // The open request stays visible under the "open" filter even after it is resolved, so
        // marking it solved does not make the selected item vanish.
        if (FilterOpen?.IsChecked == true && !t.IsOpen && t != _open) return false;
        string q = SearchBox?.Text?.Trim();
        if (string.IsNullOrEmpty(q)) return true;
        // Title and message bodies match case-insensitively, while the request number uses plain
        // Contains. Requests whose messages are not loaded only match on title or number.
        return (t.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
               || (t.Ticket.Number ?? "").Contains(q)
               || (t.Articles ?? new List<ZArticle>()).Any(a => (a.Body ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private void OnSearch(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Null-conditional because a Checked or TextChanged event can fire during
        // InitializeComponent, before `_view` is assigned in the constructor.
        _view?.Refresh();
    }

    private void OnFilter(object sender, RoutedEventArgs e) => _view?.Refresh();

    private async void OnTicketSelected(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a selection cleared to null, and a reselection of the request already shown, so
        // re-selecting from OpenTicket or a list refresh does not reload or re-render.
        if (TicketList.SelectedItem is not TicketViewModel vm || vm == _open) return;
        await ShowTicket(vm);
    }

    public void OpenTicket(long id)
    {
        var vm = _tickets.FirstOrDefault(t => t.Id == id);
        if (vm == null) return;
        // A closed request would be filtered out under "open", so the filter switches to "all"
        // first. Otherwise the selection would point at a hidden item.
        if (FilterOpen.IsChecked == true && !vm.IsOpen) FilterAll.IsChecked = true;
        // Setting SelectedItem raises SelectionChanged, and OnTicketSelected then calls
        // ShowTicket. The request is not shown directly here.
        TicketList.SelectedItem = vm;
        TicketList.ScrollIntoView(vm);
    }

    private async Task ShowTicket(TicketViewModel vm)
    {
        // Must run before `_open` changes, because SaveDraft stores the reply box text under
        // `_open`'s id.
        SaveDraft();
        _open = vm;
        EmptyView.Visibility = Visibility.Collapsed;
        NewTicketView.Visibility = Visibility.Collapsed;
        ConversationView.Visibility = Visibility.Visible;

        // Attachments picked for one request are discarded on switching, and only the text draft
        // is restored.
        _replyFiles.Clear();
        RenderFiles(ReplyFiles, _replyFiles);
        ReplyBox.Text = _state.Drafts.TryGetValue(vm.Id, out var d) ? d : "";

        // Renders at once with whatever is held, which may be only the "loading" placeholder, and
        // fills in after the fetch below.
        RenderConversation(keepScroll: false);
        if (vm.Articles == null)
        {
            try
            {
                var arts = await _client.GetArticlesAsync(vm.Id);
                _state.KnownUpdatedAt[vm.Id] = vm.Ticket.UpdatedAt;
                vm.Update(vm.Ticket, arts, _state.UnreadCount(vm.Id, arts));
                // The user may have switched to another request during the await, so it only
                // re-renders if this one is still open.
                if (_open == vm) RenderConversation(keepScroll: false);
            }
            catch (ZammadException ex)
            {
                Log.Warn("open ticket", ex);
                // A non-transient error leaves Articles null, so the placeholder stays until a
                // later Refresh loads the messages.
                if (ex.IsTransient) SetOnline(false);
            }
        }
        // Does nothing if the load failed and Articles is still null.
        MarkSeen(vm);
        ReplyBox.Focus();
    }

    private void MarkSeen(TicketViewModel vm)
    {
        // Nothing can be marked without messages, and the persisted last-seen value is left
        // unchanged.
        if (vm.Articles == null) return;
        _state.MarkSeen(vm.Id, vm.Articles);
        // The view model is updated only when the badge is non-zero, avoiding change notifications
        // when nothing changed.
        if (vm.Unread != 0) vm.Update(vm.Ticket, null, 0);
        _state.Save();
        UpdateUnreadTotal();
    }

    // ---------- Conversation ----------

    private void RenderConversation(bool keepScroll)
    {
        var vm = _open;
        if (vm == null) return;

        ConvTitle.Text = vm.Title;
        ConvStatus.Text = vm.StatusText;
        ConvStatus.Foreground = vm.StatusFg;
        ConvStatusChip.Background = vm.StatusBg;
        ConvMeta.Text = vm.NumberText + " · создана "
            + vm.Ticket.CreatedAt.ToLocalTime().ToString("d MMMM yyyy, HH:mm", TicketViewModel.Ru);
        ResolveButton.Visibility = vm.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        ReopenButton.Visibility = vm.IsOpen ? Visibility.Collapsed : Visibility.Visible;

        // The offset is captured before the children are cleared, because clearing collapses the
        // scroll extent.
        double scroll = MessagesScroll.VerticalOffset;
        Messages.Children.Clear();

        // Day separators are inserted whenever the local calendar date changes between consecutive
        // messages, so messages are expected in chronological order.
        DateTime? day = null;
        foreach (var a in vm.Articles ?? new List<ZArticle>())
        {
            var local = a.CreatedAt.ToLocalTime();
            if (day != local.Date)
            {
                day = local.Date;
                Messages.Children.Add(DaySeparator(local));
            }
            if (a.FromSystem)
                Messages.Children.Add(SystemLine(a));
            else
                Messages.Children.Add(Bubble(vm, a));
        }

        // Queued replies for this request appear after the server messages as pending bubbles,
        // until FlushOutbox sends them and a reload replaces them.
        foreach (var p in _outbox.Items.Where(i => i.TicketId == vm.Id))
            Messages.Children.Add(PendingBubble(p));

        if (vm.Articles == null)
            Messages.Children.Add(new TextBlock
            {
                Text = "Загружаем переписку…",
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 30, 0, 0)
            });

        if (!vm.IsOpen)
            Messages.Children.Add(new TextBlock
            {
                Text = "Заявка решена. Если вопрос остался — просто напишите ответ, заявка откроется снова.",
                Foreground = (Brush)FindResource("Muted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

        // Forces a layout pass so the ScrollViewer's extent includes the new children before
        // scrolling. Otherwise ScrollToEnd would use the old height.
        MessagesScroll.UpdateLayout();
        if (keepScroll) MessagesScroll.ScrollToVerticalOffset(scroll);
        else MessagesScroll.ScrollToEnd();
    }

    private static UIElement DaySeparator(DateTime local)
    {
        // Compares local dates: today and yesterday get relative labels, and other days get the
        // full date in the Russian culture.
        var today = DateTime.Now.Date;
        string text = local.Date == today ? "Сегодня"
            : local.Date == today.AddDays(-1) ? "Вчера"
            : local.ToString("d MMMM yyyy", TicketViewModel.Ru);
        return new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA3, 0xAF)),
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 8)
        };
    }

    private static UIElement SystemLine(ZArticle a)
    {
        // System messages are shown as a centred grey line of at most 200 plain-text characters,
        // without sender or attachments.
        string text = TextUtil.Preview(HtmlContent.Parse(a.Body, a.ContentType).PlainText(), 200);
        return new TextBlock
        {
            Text = text,
            Foreground = Brushes.Gray,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
    }

    private UIElement Bubble(TicketViewModel vm, ZArticle a)
    {
        // Customer messages are right-aligned in the accent colour. All others are treated as the
        // support side and get a sender header.
        bool mine = a.FromCustomer;
        Brush ink = (Brush)FindResource("Ink");

        var stack = new StackPanel();
        if (!mine)
        {
            stack.Children.Add(new TextBlock
            {
                Text = (string.IsNullOrWhiteSpace(a.From) ? "Поддержка" : a.From) + " · Contoso",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = (Brush)FindResource("Accent"),
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        // The customer's own messages go through StripSysInfo, since OnCreate appends the
        // computer-info block to the first message.
        string body = mine ? TextUtil.StripSysInfo(a.Body) : a.Body;
        var content = HtmlContent.Parse(body, a.ContentType);
        stack.Children.Add(ContentRenderer.Render(content, ink));
        // When the parsed content is marked complex, a link opens the full original in the browser
        // as a fallback to the inline rendering.
        if (content.IsComplex)
        {
            var open = new TextBlock { Margin = new Thickness(0, 2, 0, 4) };
            var link = new Hyperlink(new Run("Открыть оригинал письма"));
            link.Click += (_, _) => OpenOriginal(a);
            open.Inlines.Add(link);
            stack.Children.Add(open);
        }
        foreach (var att in a.Attachments ?? new List<ZAttachment>())
            stack.Children.Add(AttachmentView(vm.Id, a, att));
        stack.Children.Add(new TextBlock
        {
            Text = a.CreatedAt.ToLocalTime().ToString("HH:mm"),
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x94, 0xA3)),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        });

        // The side margin of 80 and the mirrored corner radius put the bubble's tail on the
        // sender's side.
        return new Border
        {
            Child = stack,
            MaxWidth = 580,
            Padding = new Thickness(14, 10, 14, 8),
            Margin = new Thickness(mine ? 80 : 0, 0, mine ? 0 : 80, 10),
            CornerRadius = mine ? new CornerRadius(14, 14, 4, 14) : new CornerRadius(14, 14, 14, 4),
            Background = mine ? (Brush)FindResource("AccentSoft") : Brushes.White,
            BorderBrush = mine ? Brushes.Transparent : (Brush)FindResource("Line"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
    }

    /// <summary>
    /// Queued items have only local text and a file count. They are drawn like the user's own
    /// bubbles but greyed, without a time.
    /// </summary>
    private UIElement PendingBubble(OutboxItem p)
    {
        var text = new TextBlock
        {
            Text = p.Text,
            TextWrapping = TextWrapping.Wrap
        };
        return new Border
        {
            Child = new StackPanel
            {
                Children =
                {
                    text,
                    new TextBlock
                    {
                        Text = "Ожидает отправки" + (p.FilePaths.Count > 0 ? $" · вложений: {p.FilePaths.Count}" : ""),
                        FontSize = 11,
                        Foreground = Brushes.Gray,
                        Margin = new Thickness(0, 4, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Right
                    }
                }
            },
            MaxWidth = 580,
            Padding = new Thickness(14, 10, 14, 8),
            Margin = new Thickness(80, 0, 0, 10),
            CornerRadius = new CornerRadius(14, 14, 4, 14),
            Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF2, 0xF6)),
            HorizontalAlignment = HorizontalAlignment.Right,
            Opacity = 0.85
        };
    }

    // ---------- Attachments ----------

    private UIElement AttachmentView(long ticketId, ZArticle a, ZAttachment att)
    {
        // Cache key for GetAttachment. It includes all three ids because attachment ids are only
        // passed together with their ticket and article.
        string key = $"{ticketId}/{a.Id}/{att.Id}";
        var box = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand };

        // Inline thumbnails only for images under 8 MiB. Larger images get only the file label, so
        // big downloads happen only on click.
        if (att.IsImage && att.Size < 8 * 1024 * 1024)
        {
            var img = new Image { MaxWidth = 300, MaxHeight = 220, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            box.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = (Brush)FindResource("Line"),
                BorderThickness = new Thickness(1),
                Child = img,
                HorizontalAlignment = HorizontalAlignment.Left
            });
            // Started without awaiting: the bubble is returned at once and the image appears when
            // the download completes.
            LoadThumb(img, ticketId, a.Id, att, key);
        }

        box.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x10, 0, 0, 0)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 4, 10, 4),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = FileLabel(att.Filename, att.Size)
        });

        box.ToolTip = "Открыть вложение";
        // Clicking anywhere on the thumbnail or label downloads (or takes from cache) and opens
        // the file.
        box.MouseLeftButtonUp += async (_, _) => await OpenAttachment(ticketId, a.Id, att, key);
        return box;
    }

    /// <summary>
    /// Async void, so every failure has to be caught here. Any error leaves the image box empty and
    /// is only logged.
    /// </summary>
    private async void LoadThumb(Image img, long ticketId, long articleId, ZAttachment att, string key)
    {
        try
        {
            var data = await GetAttachment(ticketId, articleId, att, key);
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(data))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                // disposed right after. Decoding to 600 px wide limits memory for large images.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 600;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            // Freezing makes the bitmap read-only.
            bmp.Freeze();
            img.Source = bmp;
        }
        catch (Exception ex)
        {
            Log.Warn("thumb", ex);
        }
    }

    private async Task<byte[]> GetAttachment(long ticketId, long articleId, ZAttachment att, string key)
    {
        if (_attachmentCache.TryGetValue(key, out var cached)) return cached;
        var data = await _client.DownloadAttachmentAsync(ticketId, articleId, att.Id);
        // Only downloads under 8 MiB are kept. Example: a 10 MiB file is downloaded again on every
        // open.
        if (data.Length < 8 * 1024 * 1024) _attachmentCache[key] = data;
        return data;
    }

    private async Task OpenAttachment(long ticketId, long articleId, ZAttachment att, string key)
    {
        try
        {
            var data = await GetAttachment(ticketId, articleId, att, key);
            // Files are written under Temp/ticket/article, so attachments with the same name from
            // different messages do not overwrite each other.
            string dir = Path.Combine(AppPaths.Temp, ticketId.ToString(), articleId.ToString());
            Directory.CreateDirectory(dir);
            // The server-supplied file name goes through Outbox.SafeName before it becomes part of
            // a local path.
            string path = Path.Combine(dir, Outbox.SafeName(att.Filename));
            File.WriteAllBytes(path, data);
            Shell.Open(path);
        }
        catch (ZammadException ex)
        {
            MessageBox.Show(this, "Не удалось скачать вложение: " + ex.Message, "Contoso Desk");
        }
        catch (IOException ex)
        {
            // For example, the earlier copy is still open and locked by another program.
            Log.Warn("attachment", ex);
            MessageBox.Show(this, "Не удалось открыть вложение: " + ex.Message, "Contoso Desk");
        }
    }

    private void OpenOriginal(ZArticle a)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Temp);
            string path = Path.Combine(AppPaths.Temp, $"message-{a.Id}.html");
            // The body is passed through SanitizeForBrowser before it is written to a temp file
            // and opened by the shell.
            File.WriteAllText(path, HtmlContent.SanitizeForBrowser(a.Body), System.Text.Encoding.UTF8);
            Shell.Open(path);
        }
        catch (Exception ex) { Log.Warn("original", ex); }
    }

    // ---------- Reply ----------

    private void OnReplyChanged(object sender, TextChangedEventArgs e) =>
        ReplyHint.Visibility = string.IsNullOrEmpty(ReplyBox.Text) ? Visibility.Visible : Visibility.Collapsed;

    private void OnReplyKey(object sender, KeyEventArgs e)
    {
        // Exact modifier match: Ctrl+Enter sends, and Ctrl+Shift+Enter does not.
        if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            OnSendReply(sender, e);
        }
        else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && TryPaste(_replyFiles))
        {
            e.Handled = true;
            RenderFiles(ReplyFiles, _replyFiles);
        }
    }

    private async void OnSendReply(object sender, RoutedEventArgs e)
    {
        var vm = _open;
        string text = ReplyBox.Text.Trim();
        // Nothing is sent when there is neither text nor attachments. With files but no text, a
        // placeholder text is sent, because a reply needs a body.
        if (vm == null || (text.Length == 0 && _replyFiles.Count == 0)) return;
        if (text.Length == 0) text = "Вложение";

        // Copies the attachment list before awaiting, so ClearReply or the user removing chips
        // during the send does not change what is uploaded or queued.
        var files = new List<UploadFile>(_replyFiles);
        // Disabled for the duration of the send to block a second click or Ctrl+Enter from sending
        // twice.
        SendButton.IsEnabled = false;
        bool sent = false;
        try
        {
            await _client.ReplyAsync(vm.Id, text, files);
            sent = true;
            Log.Info($"reply sent ticket={vm.Id} files={files.Count}");
            ClearReply(vm);
            // Reloads after success, so the new message appears from the server with its real id
            // and is marked seen.
            await ReloadTicket(vm);
        }
        catch (ZammadAuthException)
        {
            _app.SessionExpired();
        }
        catch (ZammadException ex) when (ex.IsTransient)
        {
            // A transient failure queues the reply under this request id, with no title, and
            // clears the composer as if it had been sent. The pending bubble shows it until the
            // outbox flushes. A reply the server already took, whose reload failed, is not queued.
            if (!sent) _outbox.Add(vm.Id, null, text, files);
            Log.Warn("reply queued", ex);
            SetOnline(false);
            ClearReply(vm);
            RenderConversation(keepScroll: false);
        }
        catch (ZammadException ex)
        {
            Log.Warn("reply failed", ex);
            MessageBox.Show(this, "Не удалось отправить сообщение: " + ex.Message, "Contoso Desk",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private void ClearReply(TicketViewModel vm)
    {
        ReplyBox.Text = "";
        _state.Drafts.Remove(vm.Id);
        _replyFiles.Clear();
        RenderFiles(ReplyFiles, _replyFiles);
    }

    private async Task ReloadTicket(TicketViewModel vm)
    {
        // Fetches the request and its messages again after the user's own action, then marks
        // everything seen and sets the badge to zero, since the user caused the change.
        var t = await _client.GetTicketAsync(vm.Id);
        var arts = await _client.GetArticlesAsync(vm.Id);
        _state.KnownUpdatedAt[vm.Id] = t.UpdatedAt;
        _state.MarkSeen(vm.Id, arts);
        vm.Update(t, arts, 0);
        _state.Save();
        _view.Refresh();
        if (_open == vm) RenderConversation(keepScroll: false);
    }

    private void SaveDraft()
    {
        if (_open == null) return;
        string text = ReplyBox.Text;
        // A whitespace-only draft deletes the stored draft rather than keeping blanks. Drafts
        // reach disk on the next state save.
        if (string.IsNullOrWhiteSpace(text)) _state.Drafts.Remove(_open.Id);
        else _state.Drafts[_open.Id] = text;
    }

    private async void OnResolve(object sender, RoutedEventArgs e) =>
        await ChangeState("closed", "Отметить заявку решённой?\nЕсли вопрос вернётся — просто напишите в эту заявку, она откроется снова.");

    private async void OnReopen(object sender, RoutedEventArgs e) =>
        await ChangeState("open", null);

    private async Task ChangeState(string state, string? confirm)
    {
        var vm = _open;
        if (vm == null) return;
        // Resolving asks for confirmation. Reopening passes null and skips the dialog.
        if (confirm != null && MessageBox.Show(this, confirm, "Contoso Desk",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _client.SetStateAsync(vm.Id, state);
            Log.Info($"state {state} ticket={vm.Id}");
            await ReloadTicket(vm);
        }
        catch (ZammadAuthException)
        {
            _app.SessionExpired();
        }
        catch (ZammadException ex)
        {
            Log.Warn("state", ex);
            MessageBox.Show(this, "Не удалось изменить статус: " + ex.Message
                + (state == "closed" ? "\n\nНапишите в заявке «вопрос решён» — специалист закроет её." : ""),
                "Contoso Desk");
        }
    }

    // ---------- New ticket ----------

    public void StartNewTicket()
    {
        // The draft is saved and `_open` set to null, so later SaveDraft calls do nothing while
        // the new-request form is showing.
        SaveDraft();
        _open = null;
        // Clearing the selection raises SelectionChanged with a null item, and OnTicketSelected
        // ignores it.
        TicketList.SelectedItem = null;
        EmptyView.Visibility = Visibility.Collapsed;
        ConversationView.Visibility = Visibility.Collapsed;
        NewTicketView.Visibility = Visibility.Visible;
        NewBox.Focus();
    }

    private void OnNewTicket(object sender, RoutedEventArgs e) => StartNewTicket();

    private void OnCancelNew(object sender, RoutedEventArgs e)
    {
        // Only hides the form. The typed text and picked files stay for the next time it is
        // opened.
        NewTicketView.Visibility = Visibility.Collapsed;
        EmptyView.Visibility = Visibility.Visible;
    }

    private void OnNewChanged(object sender, TextChangedEventArgs e) =>
        NewHint.Visibility = string.IsNullOrEmpty(NewBox.Text) ? Visibility.Visible : Visibility.Collapsed;

    private void OnNewKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            OnCreate(sender, e);
        }
        else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && TryPaste(_newFiles))
        {
            e.Handled = true;
            RenderFiles(NewFiles, _newFiles);
        }
    }

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        string body = NewBox.Text.Trim();
        if (body.Length == 0)
        {
            MessageBox.Show(this, "Опишите, пожалуйста, что случилось.", "Contoso Desk");
            return;
        }
        // The title is derived from the body text. The computer-info line is appended after a dash
        // separator, matching what SysInfoText tells the user beforehand.
        string title = TextUtil.TitleFromBody(body);
        string full = body + "\n\n—\n" + SystemInfo.Line();
        var files = new List<UploadFile>(_newFiles);
        CreateButton.IsEnabled = false;
        bool created = false;
        try
        {
            var t = await _client.CreateTicketAsync(title, full, files, _app.Settings.GroupId, _app.Settings.Tags);
            created = true;
            Log.Info($"ticket created id={t.Id} number={t.Number} files={files.Count}");
            // The form is cleared right after the server accepts the request, before the follow-up
            // fetches, so a failure in those fetches cannot lead to a second submit.
            ResetNew();
            var arts = await _client.GetArticlesAsync(t.Id);
            var tFull = await _client.GetTicketAsync(t.Id);
            var vm = new TicketViewModel(tFull);
            // The new request's update time and messages are recorded as known and seen, so the
            // next Refresh neither re-fetches it as changed nor notifies about the user's own
            // message.
            _state.KnownUpdatedAt[t.Id] = tFull.UpdatedAt;
            _state.MarkSeen(t.Id, arts);
            vm.Update(tFull, arts, 0);
            _tickets.Add(vm);
            _view.Refresh();
            // The view model is added and the view refreshed before OpenTicket, because OpenTicket
            // looks the request up in `_tickets` and selects it in the list.
            OpenTicket(t.Id);
        }
        catch (ZammadAuthException)
        {
            _app.SessionExpired();
        }
        catch (ZammadException ex) when (ex.IsTransient)
        {
            // Queued with a null request id and the title, which FlushOutbox uses to create the
            // request instead of replying. A request the server already created is not queued,
            // and the next refresh lists it.
            if (!created) _outbox.Add(null, title, full, files);
            Log.Warn("ticket queued", ex);
            SetOnline(false);
            ResetNew();
            // Reuses the cancel handler to return to the empty view. Its sender and args are never
            // read.
            OnCancelNew(null!, null!);
            if (!created) MessageBox.Show(this, "Нет связи с сервером. Заявка сохранена и отправится автоматически, как только связь появится.",
                "Contoso Desk");
        }
        catch (ZammadException ex)
        {
            Log.Warn("create failed", ex);
            MessageBox.Show(this, "Не удалось создать заявку: " + ex.Message, "Contoso Desk",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }

    private void ResetNew()
    {
        NewBox.Text = "";
        _newFiles.Clear();
        RenderFiles(NewFiles, _newFiles);
    }

    private async Task FlushOutbox()
    {
        // Iterates a snapshot because Remove changes the outbox during the loop. Items go out in
        // stored order, one at a time.
        foreach (var item in _outbox.Items.ToList())
        {
            try
            {
                var files = _outbox.LoadFiles(item);
                if (item.TicketId != null)
                    await _client.ReplyAsync(item.TicketId.Value, item.Text, files);
                else
                    await _client.CreateTicketAsync(item.Title!, item.Text, files, _app.Settings.GroupId, _app.Settings.Tags);
                Log.Info("outbox sent " + item.Id);
                _outbox.Remove(item);
            }
            catch (ZammadException ex) when (ex.IsTransient)
            {
                // Transient and auth errors are rethrown so Refresh can show the banner or end the
                // session. The current item and all later ones stay queued for the next attempt.
                throw;
            }
            catch (ZammadAuthException)
            {
                throw;
            }
            catch (ZammadException ex)
            {
                // A permanent rejection would fail forever, so the item is dropped from the queue
                // and its text saved as not-sent/<id>.txt. A tray message then tells the user
                // where the text is.
                Log.Warn("outbox rejected " + item.Id, ex);
                string path = Path.Combine(AppPaths.Data, "not-sent");
                Directory.CreateDirectory(path);
                File.WriteAllText(Path.Combine(path, item.Id + ".txt"), item.Text);
                _outbox.Remove(item);
                _app.Tray.Notify("Сообщение не отправлено", ex.Message + " Текст сохранён: " + path, null);
            }
        }
    }

    // ---------- Attachments helpers ----------

    private bool TryPaste(List<UploadFile> target)
    {
        try
        {
            // Images come first: a copied screenshot is re-encoded as PNG and named with the
            // current time.
            if (Clipboard.ContainsImage())
            {
                var bmp = Clipboard.GetImage();
                if (bmp == null) return false;
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var ms = new MemoryStream();
                enc.Save(ms);
                AddFile(target, $"Снимок {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png", "image/png", ms.ToArray());
                return true;
            }
            if (Clipboard.ContainsFileDropList())
            {
                foreach (string p in Clipboard.GetFileDropList())
                    AddPath(target, p);
                // Returns true even when some paths were skipped for size or read errors, because
                // AddPath reports those itself.
                return true;
            }
        }
        catch (Exception ex) { Log.Warn("paste", ex); }
        return false;
    }

    private void AddPath(List<UploadFile> target, string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Paths that no longer exist are skipped silently.
            if (!fi.Exists) return;
            if (fi.Length > MaxFileBytes)
            {
                MessageBox.Show(this, $"Файл «{fi.Name}» больше 20 МБ. Пришлите его через облако или сожмите в архив.",
                    "Contoso Desk");
                return;
            }
            // The whole file is read into memory now. Later edits to the file on disk do not
            // affect what is sent.
            AddFile(target, fi.Name, TextUtil.MimeFromFileName(fi.Name), File.ReadAllBytes(path));
        }
        catch (Exception ex)
        {
            Log.Warn("attach", ex);
            MessageBox.Show(this, "Не удалось прочитать файл: " + ex.Message, "Contoso Desk");
        }
    }

    private static void AddFile(List<UploadFile> target, string name, string mime, byte[] data) =>
        target.Add(new UploadFile { FileName = name, MimeType = mime, Data = data });

    private void RenderFiles(WrapPanel panel, List<UploadFile> files)
    {
        panel.Children.Clear();
        // Iterates a copy so the remove handlers, which change `files`, never touch the list being
        // enumerated.
        foreach (var f in files.ToList())
        {
            var remove = new Button
            {
                Content = "×",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 10,
                ToolTip = "Убрать"
            };
            // Each chip's button removes its own file object and rebuilds the panel from the
            // remaining list.
            remove.Click += (_, _) => { files.Remove(f); RenderFiles(panel, files); };
            panel.Children.Add(new Border
            {
                Background = (Brush)FindResource("AccentSoft"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 4, 4, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { FileLabel(f.FileName, f.Data.Length), remove }
                }
            });
        }
    }

    private static UIElement FileLabel(string name, long size)
    {
        // The badge shows the extension, upper-cased. A missing extension or one longer than four
        // characters shows a generic word. Example: "report.docx" shows "DOCX", and "data.backup"
        // (6 letters) shows the generic word.
        string ext = Path.GetExtension(name ?? "").TrimStart('.').ToUpperInvariant();
        if (ext.Length == 0 || ext.Length > 4) ext = "ФАЙЛ";
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0x2F, 0x5B, 0xEA)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = ext, Foreground = Brushes.White, FontSize = 9.5, FontWeight = FontWeights.Bold }
                },
                new TextBlock
                {
                    Text = name + "  ·  " + TextUtil.HumanSize(size),
                    FontSize = 12,
                    Margin = new Thickness(7, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
    }

    private void PickFiles(List<UploadFile> target, WrapPanel panel)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Выберите файлы" };
        // ShowDialog returns null or false on cancel, and then nothing is added or re-rendered.
        if (dlg.ShowDialog(this) != true) return;
        foreach (string path in dlg.FileNames)
            AddPath(target, path);
        RenderFiles(panel, target);
    }

    private void OnAttachReply(object sender, RoutedEventArgs e) => PickFiles(_replyFiles, ReplyFiles);
    private void OnAttachNew(object sender, RoutedEventArgs e) => PickFiles(_newFiles, NewFiles);

    private async void OnScreenshotReply(object sender, RoutedEventArgs e)
    {
        // Returns null when the capture is cancelled, and then nothing is attached.
        var png = await ScreenshotWindow.CaptureAsync(this);
        if (png == null) return;
        AddFile(_replyFiles, $"Снимок {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png", "image/png", png);
        RenderFiles(ReplyFiles, _replyFiles);
    }

    private async void OnScreenshotNew(object sender, RoutedEventArgs e)
    {
        var png = await ScreenshotWindow.CaptureAsync(this);
        if (png == null) return;
        AddFile(_newFiles, $"Снимок {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png", "image/png", png);
        RenderFiles(NewFiles, _newFiles);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor. Handled is set so the TextBox's own drag handling
        // does not override this effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDropReply(object sender, DragEventArgs e) => DropInto(e, _replyFiles, ReplyFiles);
    private void OnDropNew(object sender, DragEventArgs e) => DropInto(e, _newFiles, NewFiles);

    private void DropInto(DragEventArgs e, List<UploadFile> target, WrapPanel panel)
    {
        // Anything other than a file list, such as dragged text, is ignored and left unhandled.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        foreach (string p in paths)
            AddPath(target, p);
        RenderFiles(panel, target);
        // Marked handled so the TextBox does not also process the drop after its Preview handler
        // ran.
        e.Handled = true;
    }

    // ---------- Menu, logs ----------

    private void OnMenu(object sender, RoutedEventArgs e)
    {
        // A fresh menu is built on each click, so the autostart check mark always reads the
        // current setting.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Add(string text, Action a)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => a();
            menu.Items.Add(item);
        }
        Add("Обновить", async () => await Refresh());
        Add("Отправить журнал в поддержку", SendLogs);
        var auto = new MenuItem { Header = "Запускать при входе в Windows", IsCheckable = true, IsChecked = AutoStart.IsEnabled };
        // IsCheckable has already toggled IsChecked when Click fires, so the new value is what
        // gets applied.
        auto.Click += delegate { AutoStart.Set(auto.IsChecked); };
        menu.Items.Add(auto);
        menu.Items.Add(new Separator());
        Add("Выйти из учётной записи", () => _app.SignOut());
        Add("Закрыть Contoso Desk", () => _app.ExitApp());
        menu.IsOpen = true;
    }

    public async void SendLogs()
    {
        if (MessageBox.Show(this, "Отправить журнал программы в поддержку Contoso?\nВ журнале нет паролей и текста переписки — только технические события.",
                "Contoso Desk", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Takes the three log files whose names sort last, in descending name order.
            var files = new System.IO.DirectoryInfo(AppPaths.Logs).GetFiles("calrotra-*.log")
                .OrderByDescending(f => f.Name).Take(3).ToList();
            byte[] zip;
            using (var ms = new MemoryStream())
            {
                // The archive is created with leaveOpen true and disposed before ToArray.
                // Disposing writes the zip's central directory, and leaveOpen keeps the
                // MemoryStream readable afterwards.
                using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
                    foreach (var f in files)
                    {
                        var entry = archive.CreateEntry(f.Name);
                        // FileShare.ReadWrite lets the log file currently open for writing still
                        // be read.
                        using var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var dst = entry.Open();
                        src.CopyTo(dst);
                    }
                zip = ms.ToArray();
            }
            string note = "Журнал программы Contoso Desk отправлен пользователем.\n\n—\n" + SystemInfo.Line();
            // The logs go out as a new support request with the zip attached, so support receives
            // them through the same channel as other requests.
            var t = await _client.CreateTicketAsync(
                "Contoso Desk: журнал программы (" + Environment.MachineName + ")",
                note,
                new[] { new UploadFile { FileName = $"calrotra-logs-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.zip",
                                         MimeType = "application/zip", Data = zip } },
                _app.Settings.GroupId, _app.Settings.Tags);
            Log.Info("logs sent ticket=" + t.Number);
            MessageBox.Show(this, "Журнал отправлен, заявка № " + t.Number + ".", "Contoso Desk");
            // Refreshes so the new request shows in the list right away.
            await Refresh();
        }
        catch (Exception ex)
        {
            Log.Warn("send logs", ex);
            MessageBox.Show(this, "Не удалось отправить журнал: " + ex.Message + "\n\nФайлы журнала: " + AppPaths.Logs,
                "Contoso Desk");
        }
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only Shutdown sets `_closing`. Every other close, including the title-bar button, is
        // cancelled and the window hidden to the tray.
        if (_closing) return;
        e.Cancel = true;
        // The draft and state are saved on hide, since the process may later end without Shutdown
        // running.
        SaveDraft();
        _state.Save();
        Hide();
        // The "still running" tray hint appears only on the first hide of this window instance.
        if (!_hintShown)
        {
            _hintShown = true;
            _app.Tray.Notify("Contoso Desk работает в фоне", "Уведомим об ответах. Открыть — значок у часов.",
                () => _app.ShowMain());
        }
    }

    public void Shutdown()
    {
        // Set before Close so OnClosing lets the close through, and so any later Refresh call
        // returns immediately.
        _closing = true;
        _poll.Stop();
        SaveDraft();
        _state.Save();
        Close();
        // The client is disposed only after the window has closed and the timer stopped.
        _client.Dispose();
    }
}
