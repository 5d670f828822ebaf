using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Xml;

namespace CaldeMex.Docx.Data
{
	/// <summary>
	/// This class is used to insert an image into a document.
	/// </summary>
	[Serializable]
	public class ImageDataItem : DataItem
	{
		public ImageDataItem()
			: this(new byte[] { })
		{
		}
		public ImageDataItem(byte[] imageFileContent)
		{
			Image = imageFileContent;
		}
		public ImageDataItem(string imageFile)
		{
			Image = File.ReadAllBytes(imageFile);
		}
		public ImageDataItem(Stream stream)
		{
			using(var reader = new BinaryReader(stream))
				// 64MB
				Image = reader.ReadBytes(0x4000000);
		}
		/// <summary>
		/// Converts a source value <paramref name="value"/> of unit <paramref name="unit"/>
		/// into EMU's.
		/// </summary>
		/// <param name="value">The value to use in the
		/// conversion.</param>
		/// <param name="unit">The unit of <paramref name="value"/>.</param>
		/// <returns>The number of EMU's.</returns>
		private int ToEmu(double value, Unit unit)
		{			
			switch(unit)
			{
				case Unit.Cm:
					// 1 cm = 360000 EMU and 1 inch = 914400 EMU, so 2.5 cm gives 900000.
					return (int)(value * 360000);
				case Unit.Inch:
					return (int)(value * 914400);
				case Unit.Emu:
					return (int)(value);
			}
			// This shouldn't be able to happen.
			return (int)value;
		}
		public Unit Unit { get; set; }
		internal override XmlNode ApplyToXml(
			XmlNode node, DataItemName name, DocumentContext context)
		{
			Guid id = Guid.NewGuid();
			context.AddImage(id, Image);

			XmlNode drawing = node;
			// Climbs to the enclosing <w:drawing> node, whose inline holds the extent.
			for(; drawing != null && drawing.Name != "w:drawing"; drawing = drawing.ParentNode)
			{ }

			XmlNode cell = node;
			// Climbs to the enclosing table cell, or ends at null outside a table.
			for(; cell != null && cell.Name != "w:tc"; cell = cell.ParentNode)
			{ }

			var imageExtent = drawing.SelectNodes(
				"wp:extent | wp:inline/wp:extent | wp:inline | wp:anchor",
				DocumentRenderer.CreateNamespaceManager(node.OwnerDocument)).Cast<XmlNode>().FirstOrDefault(
				x => x.Attributes["cx"] != null);

			var cellExtent = cell == null ? null : cell.SelectNodes(
			"wp:extent | wp:inline/wp:extent | wp:inline | wp:anchor",
			DocumentRenderer.CreateNamespaceManager(node.OwnerDocument)).Cast<XmlNode>().FirstOrDefault(
			x => x.Attributes["cx"] != null);

			// The cell extent is resized only when the image already fills or exceeds it in width
			// or height.
			if(cellExtent != null && imageExtent != null &&
				(int.Parse(imageExtent.Attributes["cx"].Value) >= int.Parse(cellExtent.Attributes["cx"].Value)
				|| int.Parse(imageExtent.Attributes["cy"].Value) >= int.Parse(cellExtent.Attributes["cy"].Value))
			)
			{
				if(this.Width != null)
					cellExtent.Attributes["cx"].Value = this.ToEmu(
						Width.Value, Unit).ToString(NumberFormatInfo.InvariantInfo);
				if(this.Height != null)
					cellExtent.Attributes["cy"].Value = this.ToEmu(
						Height.Value, Unit).ToString(NumberFormatInfo.InvariantInfo);
			}

			if(imageExtent != null)
			{
				if(this.Width != null)
					imageExtent.Attributes["cx"].Value = this.ToEmu(
						Width.Value, Unit).ToString(NumberFormatInfo.InvariantInfo);
				if(this.Height != null)
					imageExtent.Attributes["cy"].Value = this.ToEmu(
						Height.Value, Unit).ToString(NumberFormatInfo.InvariantInfo);
			}

			// Points the image at the part registered under this id.
			node.Attributes["r:embed"].Value = "r" + id.ToString();
			return node;
		}
		public double? Width
		{
			get;
			set;
		}
		public double? Height
		{
			get;
			set;
		}
		/// <summary>
		/// A shortcut to access an ImageDataItem's Image field.
		/// </summary>
		public byte[] Image
		{
			get
			{
				return GetAndCast<byte[]>();
			}
			set
			{
				InnerData = value;
			}
		}
	}
}
