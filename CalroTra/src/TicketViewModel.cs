/*
 * Wraps one ticket for list binding: the raw ticket, its articles, the unread count and a
 * client-side status, all exposed as display properties. The display properties are computed each
 * time they are read. Update swaps in new data and raises a single all-properties change notice,
 * so every binding re-reads. StatusBrushes supplies shared frozen colour pairs for each status.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using CalroTra.Core;

namespace CalroTra;

public sealed class TicketViewModel : INotifyPropertyChanged
{
    public ZTicket Ticket { get; private set; }
    public List<ZArticle>? Articles { get; private set; }
    public ClientStatus Status { get; private set; }
    public int Unread { get; private set; }
    public bool HasPending { get; set; }

    public TicketViewModel(ZTicket t) { Ticket = t; }

    public long Id => Ticket.Id;
    public string Title => Ticket.Title;
    public string NumberText => "№ " + Ticket.Number;
    public bool IsOpen => Status != ClientStatus.Resolved;

    public string Preview
    {
        get
        {
            if (Articles == null || Articles.Count == 0) return "";
            var last = TicketStatus.LastVisible(Articles);
            if (last == null) return "";
            // The system-info block is stripped before the content is parsed to plain text, so the
            // preview shows only what was written.
            var txt = HtmlContent.Parse(TextUtil.StripSysInfo(last.Body), last.ContentType).PlainText();
            // A message with no text but with attachments is previewed by the first attachment's
            // file name.
            if (txt.Length == 0 && last.Attachments?.Count > 0) txt = "Вложение: " + last.Attachments[0].Filename;
            return (last.FromCustomer ? "Вы: " : "") + TextUtil.Preview(txt, 90);
        }
    }

    public static readonly CultureInfo Ru = new("ru-RU");

    public string TimeText => FormatTime(Ticket.UpdatedAt);

    public static string FormatTime(DateTime utc)
    {
        // ToLocalTime treats a DateTime of unspecified kind as UTC, so UpdatedAt must hold UTC.
        var local = utc.ToLocalTime();
        var now = DateTime.Now;
        if (local.Date == now.Date) return local.ToString("HH:mm");
        if (local.Date == now.Date.AddDays(-1)) return "вчера";
        // Four cases. Today gives hours and minutes. The previous calendar day gives the word for
        // yesterday. Earlier this year gives day and short Russian month name. Older gives full
        // numeric day.month.year.
        return local.Year == now.Year ? local.ToString("d MMM", Ru) : local.ToString("dd.MM.yyyy");
    }

    public string StatusText => TicketStatus.Title(Status);
    public Brush StatusBg => StatusBrushes.Bg(Status);
    public Brush StatusFg => StatusBrushes.Fg(Status);
    public Visibility UnreadVisibility => Unread > 0 ? Visibility.Visible : Visibility.Collapsed;

    public void Update(ZTicket t, List<ZArticle>? articles, int unread)
    {
        Ticket = t;
        // A null list keeps the articles already held, so a caller can refresh only the ticket
        // header without dropping the preview.
        if (articles != null) Articles = articles;
        Unread = unread;
        // Status depends on both the ticket state and the last visible article; with no articles
        // yet, an empty list is passed instead of null.
        Status = TicketStatus.Map(t.State, TicketStatus.LastVisible(Articles ?? new List<ZArticle>()));
        // An empty property name tells WPF that all properties changed, which refreshes computed
        // ones such as Preview and TimeText.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public static class StatusBrushes
{
    private static SolidColorBrush B(string hex)
    {
        // The converter parses the hex string; freezing lets these static brushes be shared across
        // all rows and threads.
        var b = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(hex)!;
        b.Freeze(); return b;
    }
    private static readonly Dictionary<ClientStatus, (Brush Bg, Brush Fg)> Map = new()
    {
        [ClientStatus.Accepted] = (B("#EEF1F6"), B("#4A5568")),
        [ClientStatus.InProgress] = (B("#E6EEFF"), B("#2F5BEA")),
        [ClientStatus.WaitingForYou] = (B("#FFF1D6"), B("#9A5B00")),
        [ClientStatus.Resolved] = (B("#E3F5EA"), B("#1E7B45"))
    };
    /// <summary>
    /// The indexer throws KeyNotFoundException for any status that is not in Map.
    /// </summary>
    public static Brush Bg(ClientStatus s) => Map[s].Bg;
    public static Brush Fg(ClientStatus s) => Map[s].Fg;
}
