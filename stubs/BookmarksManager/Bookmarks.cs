// Replacement of the BookmarksManager library (not served here): the members Say calls, reading
// and writing Netscape bookmark HTML files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BookmarksManager
{
	public abstract class BookmarkItem
	{
		public string Title { get; set; }
	}

	public class BookmarkLink : BookmarkItem
	{
		public string Url { get; set; }

		public BookmarkLink(Uri url, string title)
		{
			Url = url.AbsoluteUri;
			Title = title;
		}
	}

	public class BookmarkFolder
	{
		private readonly List<BookmarkItem> items = new List<BookmarkItem>();

		public IEnumerable<BookmarkItem> AllItems => items;

		public void Add(BookmarkItem item)
		{
			items.Add(item);
		}
	}

	public class NetscapeBookmarksWriter
	{
		private readonly BookmarkFolder folder;

		public NetscapeBookmarksWriter(BookmarkFolder folder)
		{
			this.folder = folder;
		}

		public void Write(Stream stream)
		{
			var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true);
			writer.WriteLine("<!DOCTYPE NETSCAPE-Bookmark-file-1>");
			writer.WriteLine("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
			writer.WriteLine("<TITLE>Bookmarks</TITLE>");
			writer.WriteLine("<H1>Bookmarks</H1>");
			writer.WriteLine("<DL><p>");
			foreach (BookmarkLink link in folder.AllItems)
			{
				writer.WriteLine("    <DT><A HREF=\"{0}\">{1}</A>", WebUtility.HtmlEncode(link.Url), WebUtility.HtmlEncode(link.Title));
			}
			writer.WriteLine("</DL><p>");
			writer.Flush();
		}
	}

	public class NetscapeBookmarksReader
	{
		private static readonly Regex Anchor = new Regex("<A\\s[^>]*HREF=\"([^\"]*)\"[^>]*>(.*?)</A>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		public BookmarkFolder Read(Stream stream)
		{
			var folder = new BookmarkFolder();
			string html = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
			// Every anchor in the page is added to this one folder, whatever list it sits in; the
			// BookmarksManager reader instead keeps folder headings as nested folders.
			foreach (Match match in Anchor.Matches(html))
			{
				var url = new Uri(WebUtility.HtmlDecode(match.Groups[1].Value));
				folder.Add(new BookmarkLink(url, WebUtility.HtmlDecode(match.Groups[2].Value)));
			}
			return folder;
		}
	}
}
