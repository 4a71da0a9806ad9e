/*
 * The Core library's example: signs in to a helpdesk server, switches to a device token, opens a
 * ticket with a small text attachment, replies, lists the tickets with their client statuses,
 * prints the conversation, downloads the attachment and resolves the ticket.
 * Usage: CoreExample <server-url> <login> <password>
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using CalroTra.Core;

namespace CoreExample
{
    /// <summary>
    /// Exit codes: 2 for a wrong argument count, 1 when the credentials are rejected, 0 after the
    /// full run.
    /// </summary>
    internal static class Program
    {
        static async Task<int> Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: CoreExample <server-url> <login> <password>");
                return 2;
            }
            // The using block disposes the client on every return below, including the early
            // return after a rejected sign-in.
            using (var client = new ZammadClient(new Uri(args[0]), appVersion: "1.0.0", osInfo: Environment.OSVersion.VersionString))
            {
                client.UseBasic(args[1], args[2]);
                ZUser me;
                // Only a rejected sign-in is caught here; any other failure in this or a later
                // call escapes Main unhandled.
                try { me = await client.GetMeAsync(); }
                catch (ZammadAuthException ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
                Console.WriteLine("Signed in as " + me.DisplayName);

                // A null token means none was issued, and the client keeps sending the basic
                // credentials for every later call.
                string token = await client.TryCreateAccessTokenAsync("CoreExample (" + Environment.MachineName + ")");
                if (token != null) client.UseToken(token);
                Console.WriteLine(token != null ? "Using a device token" : "Device tokens not allowed, keeping the password");

                var note = new UploadFile { FileName = "steps.txt", Data = Encoding.UTF8.GetBytes("1. Switch the printer on.\n2. Print a page.\n") };
                // The title comes from the body's first line through TitleFromBody, and the note
                // travels as the ticket's attachment.
                ZTicket ticket = await client.CreateTicketAsync(TextUtil.TitleFromBody("The printer on floor 2 does not print"),
                    "The printer on floor 2 does not print.\nSee https://intranet.example/printers.", new List<UploadFile> { note }, 1, "example");
                await client.ReplyAsync(ticket.Id, "It shows error E-17 now.", null);

                // Each listed ticket costs one more request for its articles, whose last visible
                // entry, with the server state, gives the status shown.
                foreach (ZTicket t in await client.GetTicketsAsync())
                {
                    List<ZArticle> list = await client.GetArticlesAsync(t.Id);
                    Console.WriteLine("№ " + t.Number + "  " + t.Title + "  [" + TicketStatus.Title(TicketStatus.Map(t.State, TicketStatus.LastVisible(list))) + "]");
                }

                List<ZArticle> articles = await client.GetArticlesAsync(ticket.Id);
                foreach (ZArticle a in articles)
                    Console.WriteLine(a.From + ": " + HtmlContent.Parse(a.Body, a.ContentType).PlainText());

                // Takes the first attachment of the first article returned for the new ticket; its
                // id, with the ticket and article ids, addresses the download.
                ZAttachment attachment = articles[0].Attachments[0];
                byte[] data = await client.DownloadAttachmentAsync(ticket.Id, articles[0].Id, attachment.Id);
                Console.WriteLine("Downloaded " + attachment.Filename + ", " + TextUtil.HumanSize(data.Length));

                // The status is mapped with the article list read before closing, so no further
                // request is made.
                ZTicket resolved = await client.SetStateAsync(ticket.Id, "closed");
                Console.WriteLine("№ " + resolved.Number + " is now " + TicketStatus.Title(TicketStatus.Map(resolved.State, TicketStatus.LastVisible(articles))));
                return 0;
            }
        }
    }
}
