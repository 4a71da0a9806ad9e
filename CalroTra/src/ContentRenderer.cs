/*
 * Turns parsed message content into a tree of WPF elements under one StackPanel, walking blocks
 * recursively. Paragraphs and list items both go through Text, which builds runs, links and line
 * breaks inside a wrapping TextBlock. Quotes are rendered by the same walk into a collapsible,
 * gray, left-bordered section. Block and inline types that match no branch produce nothing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CalroTra.Core;

namespace CalroTra
{
    /// <summary>
    /// Renders parsed message content as WPF elements: paragraphs, lists, collapsible quotes,
    /// and links that are opened only after a safety check.
    /// </summary>
    public static class ContentRenderer
    {
        public static FrameworkElement Render(ParsedContent content, Brush foreground)
        {
            var stack = new StackPanel();
            AddBlocks(stack, content.Blocks, foreground);
            return stack;
        }

        /// <summary>
        /// Element order follows block order. A quote nested in a quote produces an expander inside
        /// an expander.
        /// </summary>
        private static void AddBlocks(Panel panel, List<ContentBlock> blocks, Brush fg)
        {
            foreach (ContentBlock b in blocks)
            {
                if (b is ParagraphBlock p)
                {
                    panel.Children.Add(Text(p.Inlines, fg, new Thickness(0, 0, 0, 6)));
                }
                else if (b is ListBlock l)
                {
                    // The counter is per list and advances only for ordered lists, giving "1.",
                    // "2.", "3."; unordered items all get "•".
                    int n = 1;
                    foreach (List<ContentInline> item in l.Items)
                    {
                        var row = new Grid { Margin = new Thickness(4, 0, 0, 4) };
                        // The marker column is fixed at 18 pixels, and the body takes the
                        // remaining width and wraps there.
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                        row.ColumnDefinitions.Add(new ColumnDefinition());
                        row.Children.Add(new TextBlock
                        {
                            Text = l.Ordered ? (n++) + "." : "•",
                            Foreground = fg
                        });
                        TextBlock body = Text(item, fg, new Thickness(0));
                        Grid.SetColumn(body, 1);
                        row.Children.Add(body);
                        panel.Children.Add(row);
                    }
                }
                else if (b is QuoteBlock q)
                {
                    var inner = new StackPanel();
                    // Quoted blocks always use gray, whatever color the caller passed, and so do
                    // quotes nested inside them.
                    AddBlocks(inner, q.Blocks, Brushes.Gray);
                    // An Expander starts collapsed, so quoted history stays hidden until the
                    // header is clicked.
                    panel.Children.Add(new Expander
                    {
                        Header = new TextBlock { Text = "Показать предыдущее сообщение", Foreground = Brushes.Gray, FontSize = 12 },
                        Content = new Border
                        {
                            BorderBrush = Brushes.LightGray,
                            BorderThickness = new Thickness(2, 0, 0, 0),
                            Padding = new Thickness(8, 2, 0, 2),
                            Child = inner
                        },
                        Margin = new Thickness(0, 2, 0, 4)
                    });
                }
            }
        }

        private static TextBlock Text(List<ContentInline> inlines, Brush fg, Thickness margin)
        {
            var tb = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = fg,
                Margin = margin,
                LineHeight = 19
            };
            foreach (ContentInline c in inlines)
            {
                if (c is TextInline t)
                {
                    // Bold maps to SemiBold weight rather than full Bold.
                    var r = new Run(t.Text);
                    if (t.Bold) r.FontWeight = FontWeights.SemiBold;
                    if (t.Italic) r.FontStyle = FontStyles.Italic;
                    tb.Inlines.Add(r);
                }
                else if (c is LinkInline lk && HtmlContent.IsSafeUrl(lk.Url))
                {
                    // Only links that pass HtmlContent.IsSafeUrl get here. A link that fails
                    // matches no branch and is dropped, its text included.
                    var link = new Hyperlink(new Run(lk.Text))
                    {
                        ToolTip = lk.Url
                    };
                    // The URL is copied into a local so the click handler captures this link's
                    // address.
                    string url = lk.Url;
                    link.Click += (s, e) => Shell.Open(url);
                    tb.Inlines.Add(link);
                }
                else if (c is BreakInline)
                {
                    tb.Inlines.Add(new LineBreak());
                }
            }
            return tb;
        }
    }
}
