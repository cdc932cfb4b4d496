/*
 * Turns a flat list of menu records into HTML. MenuItemsInit must run first to create the list.
 * MenuItemAdd appends records in call order, and MenuItemsSort can reorder them by text. Build
 * nests the items into ul and li lists by level, while BuildWordlist lists only the link items,
 * flat. Text is HTML-encoded and link values are attribute-encoded.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;

namespace obrenex
{
	/// <summary>
	/// Builds the menu tree of a treeview section from its records ($LE level, $TY type,
	/// $VA value, $TX text): nested lists, a node of type 0 is a folder, any other a link to its value.
	/// </summary>
	public class MenuTree
	{
		private ArrayList m_items;

		private class MenuItem
		{
			public int level;
			public int type;
			public string value;
			public string text;
		}

		private class TextOrder : IComparer
		{
			public int Compare(object a, object b)
			{
				// Sorting compares only the text, ignoring case under the current culture, so it
				// mixes levels; Build after MenuItemsSort no longer follows the tree's record
				// order.
				return String.Compare(((MenuItem)a).text, ((MenuItem)b).text, StringComparison.CurrentCultureIgnoreCase);
			}
		}

		public void MenuItemsInit(int count)
		{
			m_items = new ArrayList(count);
		}

		public void MenuItemAdd(int level, int type, string value, string text)
		{
			MenuItem mi = new MenuItem();
			mi.level = level;
			mi.type = type;
			mi.value = value;
			mi.text = text;
			m_items.Add(mi);
		}

		public void MenuItemsSort()
		{
			m_items.Sort(new TextOrder());
		}

		private static string Item(MenuItem mi)
		{
			if (mi.type == 0)
			{
				return HttpUtility.HtmlEncode(mi.text);
			}
			return "<a href=\"" + HttpUtility.HtmlAttributeEncode(mi.value) + "\">" + HttpUtility.HtmlEncode(mi.text) + "</a>";
		}

		public string Build(string method, string root)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<ul class=\"" + method + "\">");
			// -1 means no item has been seen yet; the first item's level becomes the base depth.
			int level = -1;
			foreach (MenuItem mi in m_items)
			{
				if (level < 0)
				{
					level = mi.level;
				}
				else if (mi.level > level)
				{
					// A deeper item opens one nested ul per level jumped, inside the still open
					// li; going from level 1 to 3 appends two <ul>.
					for (; level < mi.level; level++)
					{
						sb.Append("<ul>");
					}
				}
				else
				{
					// An item at the same or a shallower level closes the current li, then adds
					// one </ul></li> per level it climbs.
					sb.Append("</li>");
					for (; level > mi.level; level--)
					{
						sb.Append("</ul></li>");
					}
				}
				sb.Append("<li>" + Item(mi));
			}
			if (level >= 0)
			{
				sb.Append("</li>");
			}
			// Closes the lists still open above the first item's level: with levels 1, 2, 3 the
			// loop ends at 3 and appends two </ul></li>.
			for (; level > 0 && m_items.Count > 0 && level > ((MenuItem)m_items[0]).level; level--)
			{
				sb.Append("</ul></li>");
			}
			sb.Append("</ul>\n");
			return sb.ToString();
		}

		public string BuildWordlist()
		{
			StringBuilder sb = new StringBuilder("<ul class=\"wordlist\">");
			foreach (MenuItem mi in m_items)
			{
				if (mi.type != 0)
				{
					sb.Append("<li>" + Item(mi) + "</li>");
				}
			}
			sb.Append("</ul>\n");
			return sb.ToString();
		}
	}
}
