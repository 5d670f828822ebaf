using System;
using System.Linq;
using System.Xml;

namespace CaldeMex.Docx.Data
{
	[Serializable]
	public class HyperLinkDataItem : DataItem
	{
		/// <summary>
		/// Constructs a new <code>HyperLinkDataItem</code> object.
		/// </summary>
		public HyperLinkDataItem()
		{
		}
		/// <summary>
		/// Constructs a new <code>HyperLinkDataItem</code> object from an
		/// URL.
		/// </summary>
		/// <param name="url">A hyperlink URL.</param>
		public HyperLinkDataItem(string url) :
			this(url, url)
		{
		}
		/// <summary>
		/// Constructs a new <code>HyperLinkDataItem</code> object from a
		/// <code>System.Uri</code> url object.
		/// </summary>
		/// <param name="url">A hyperlink URL.</param>
		public HyperLinkDataItem(Uri url):
			this(url.ToString(), url.ToString())
		{
		}
		/// <summary>
		/// Constructs a new <code>HyperLinkDataItem</code> object from
		/// a string URL <paramref name="url"/> with a specific title
		/// <paramref name="title"/>.
		/// </summary>
		/// <param name="title">A string to display as the hyperlink.</param>
		/// <param name="url">A string URL to link the HyperLink to.</param>
		public HyperLinkDataItem(string title, string url)
		{
			Title = title;
			Url = url;
		}
		internal override XmlNode ApplyToXml(
			XmlNode node, DataItemName name, DocumentContext context)
		{
			// A fresh id links this hyperlink node to its registered URL.
			var id = Guid.NewGuid();
			context.AddHyperlink(id, this.Url);

			// The wrapper node is returned while the original node still receives the link text
			// below.
			var result = DocumentTransforms.WrapNodeWithId(node, id);
			
			base.ApplyToXml(node, name, context);
			return result;
		}
		public override string ToString()
		{
			return Title;
		}
		public string Title
		{
			get;
			set;
		}
		public string Url
		{
			get;
			set;
		}
	}
}
