/*
 * Renders small bodies through Docx.Render and checks the filled output. It covers field formats
 * and member calls, text escaping and empty values, picture replacement by relationship id, and
 * the two ways a value's line breaks are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CaldeMex.Docx;
using CaldeMex.Docx.Data;
using Xunit;

public class RendererTests
{
    /// <summary>
    /// Each field goes into its own run after a centred paragraph property, so later checks can see
    /// that property carried into paragraphs a split creates.
    /// </summary>
    private static string Paragraph(params string[] fields)
    {
        return "<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr>" + string.Concat(fields.Select(Docx.Run)) + "</w:p>";
    }

    private static string[] Texts(XmlDocument document)
    {
        return document.GetElementsByTagName("w:p").Cast<XmlNode>().Select(paragraph => paragraph.InnerText).ToArray();
    }

    [Fact]
    public void Apply_fills_fields_with_their_formats_and_member_calls()
    {
        // The anonymous object converts like a class: Customer becomes a complex item and its
        // array a table, so Customer]Orders]0]Title reaches the first order's Title.
        DocumentDataSource data = DocumentDataSource.ConvertFrom(new { Name = "Ada", Price = 12.5m, Born = new DateTime(1815, 12, 10), Paid = true, Customer = new { City = "London", Orders = new[] { new { Title = "T1" } } } });
        data["Maybe"] = (bool?)null;
        string table = "<w:tbl><w:tr><w:tc>" + Paragraph("{Name}") + "</w:tc></w:tr></w:tbl>";

        XmlDocument document = Docx.Render(Paragraph("Name: ", "{Name}") + Paragraph("{Price->N2}") + Paragraph("{Born->yyyy-MM-dd}")
            + Paragraph("{Paid->Yes|No}", "{Maybe->Yes|No|Unknown}") + Paragraph("{Customer]City}", " ", "{Customer]Orders]0]Title}") + table, data, out _);

        // N2 gives two decimals, and a Yes|No format picks by the boolean, with the third choice
        // used for a null boolean. The field inside the table cell is filled from the top-level
        // data.
        Assert.Equal(new[] { "Name: Ada", "12.50", "1815-12-10", "YesUnknown", "London T1", "Ada" }, Texts(document));
    }

    [Fact]
    public void Apply_escapes_text_and_gives_the_empty_value_for_missing_and_null_values()
    {
        DocumentDataSource data = new DocumentDataSource();
        data.EmptyValue = "n/a";
        data["Note"] = "a < b & c\tend\r\nnext";
        data["Flag"] = (bool?)null;

        XmlDocument document = Docx.Render(Paragraph("{Note}") + Paragraph("{Missing}", " ", "{Flag}"), data, out _);

        XmlNode[] paragraphs = document.GetElementsByTagName("w:p").Cast<XmlNode>().ToArray();
        // The value is XML-escaped and the tab becomes four spaces. The CR LF becomes a w:br,
        // after which "next" sits in the paragraph's last run.
        Assert.Contains("a &lt; b &amp; c    end</w:t><w:br", paragraphs[0].InnerXml);
        Assert.Equal("next", paragraphs[0].LastChild.LastChild.InnerText);
        // Both a missing key and a null boolean render as the data source's EmptyValue.
        Assert.Equal("n/a n/a", paragraphs[1].InnerText);
    }

    private const string Picture = "<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"10\" cy=\"10\"/><a:graphic><a:pic><a:blipFill><a:blip r:embed=\"{0}\"/>"
        + "</a:blipFill></a:pic></a:graphic></wp:inline></w:drawing></w:r></w:p>";

    [Fact]
    public void Apply_replaces_a_picture_set_under_its_relationship_id_and_leaves_the_others()
    {
        DocumentDataSource data = new DocumentDataSource();
        // The item is stored under the relationship id of the picture to replace. A 2 by 1 cm size
        // becomes an extent of 720000 by 360000 EMU, at 360000 EMU per centimetre.
        data["rId9"] = new ImageDataItem(new byte[] { 7, 8 }) { Width = 2, Height = 1, Unit = Unit.Cm };
        DocumentContext context;

        XmlDocument document = Docx.Render(string.Format(Picture, "rId9") + string.Format(Picture, "rId7"), data, out context);

        XmlElement[] blips = document.GetElementsByTagName("a:blip").Cast<XmlElement>().ToArray();
        string replaced = blips[0].GetAttribute("embed", Docx.Relationships);
        // The blip now points to a new relationship whose part holds the supplied bytes.
        Assert.Equal(new byte[] { 7, 8 }, context.GetImageData(replaced));
        XmlElement extent = (XmlElement)document.GetElementsByTagName("wp:extent")[0];
        Assert.Equal(new[] { "720000", "360000" }, new[] { extent.GetAttribute("cx"), extent.GetAttribute("cy") });
        // The picture under rId7 has no matching item, so its blip and its extent of 10 are left
        // as they were.
        Assert.Equal("rId7", blips[1].GetAttribute("embed", Docx.Relationships));
        Assert.Equal("10", ((XmlElement)document.GetElementsByTagName("wp:extent")[1]).GetAttribute("cx"));
    }

    /// <summary>
    /// With Paragraph style the value's newline splits the paragraph, so the text after the field
    /// moves to the second one. With Br both lines stay in one paragraph, joined by a single w:br.
    /// </summary>
    [Theory]
    [InlineData(NewLineStyle.Paragraph, new[] { "one", "two end" }, 0)]
    [InlineData(NewLineStyle.Br, new[] { "onetwo end" }, 1)]
    public void Apply_turns_a_values_line_breaks_into_paragraphs_or_breaks(NewLineStyle style, string[] texts, int breaks)
    {
        DocumentDataSource data = new DocumentDataSource();
        data.NewLineStyle = style;
        data["Lines"] = "one\ntwo";

        XmlDocument document = Docx.Render(Paragraph("{Lines}", " end"), data, out _);

        Assert.Equal(texts, Texts(document));
        // Every paragraph, including the one the split makes, keeps the centred justification as
        // its first property.
        Assert.All(document.GetElementsByTagName("w:p").Cast<XmlNode>(), paragraph => Assert.Equal("center", paragraph.FirstChild.FirstChild.Attributes["w:val"].Value));
        Assert.Equal(breaks, document.GetElementsByTagName("w:br").Count);
    }
}
