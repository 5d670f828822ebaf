/*
 * Tests the package handling against packages that Docx.Create builds in memory. It covers colour
 * collection across the body and the header, writing a changed part back with its whitespace kept,
 * and adding and reading image parts through the current part's relationships.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using CaldeMex.Docx;
using Xunit;

public class ContextTests
{
    /// <summary>
    /// The header's shd with val nil carries no fill, so only its two run colours can be found
    /// here.
    /// </summary>
    private const string Header = "<w:p><w:pPr><w:shd w:val=\"nil\"/></w:pPr><w:r><w:rPr><w:color w:val=\"0000FF\"/></w:rPr><w:t>h</w:t></w:r><w:r><w:rPr><w:color w:val=\"FF0000\"/></w:rPr><w:t>h</w:t></w:r></w:p>";
    /// <summary>
    /// The newline and two spaces between the paragraphs are whitespace-only text that Save must
    /// write back unchanged.
    /// </summary>
    private const string Body = "<w:p><w:pPr><w:shd w:val=\"clear\" w:fill=\"FFFF00\"/></w:pPr><w:r><w:rPr><w:color w:val=\"FF0000\"/></w:rPr><w:t>a</w:t></w:r></w:p>\n  "
        + "<w:p><w:r><w:rPr><w:color w:val=\"00FF00\"/></w:rPr><w:t>b</w:t></w:r></w:p>";

    [Fact]
    public void GetColorsUsed_lists_each_colour_once_in_the_order_first_seen_header_included()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        File.WriteAllBytes(path, Docx.Create(Body, Header).ToArray());

        string[] colors = DocumentRenderer.GetColorsUsed(path);

        File.Delete(path);
        // Header colours come first, and FF0000 is listed once though both parts use it. The
        // body's fill FFFF00 comes last even though its shd precedes the body's run colours in the
        // XML.
        Assert.Equal(new[] { "0000FF", "FF0000", "00FF00", "FFFF00" }, colors);
    }

    [Fact]
    public void Save_writes_a_changed_part_back_with_its_whitespace()
    {
        MemoryStream stream = Docx.Create(Body);
        XmlDocument document;
        DocumentContext context = Docx.Open(stream, out document);
        document.GetElementsByTagName("w:t")[0].InnerText = "  spaced  ";
        context.SetXmlDocument(Constant.DOCUMENT_XML, document);

        // Closing the package flushes it into the MemoryStream, whose bytes are then reopened as a
        // fresh package.
        context.Save().Close();

        using (Package package = Package.Open(new MemoryStream(stream.ToArray())))
        {
            string xml = new StreamReader(package.GetPart(new Uri(Constant.DOCUMENT_XML, UriKind.Relative)).GetStream()).ReadToEnd();
            Assert.Contains(">  spaced  </w:t>", xml);
            Assert.Contains("</w:p>\n  <w:p>", xml);
        }
    }

    [Fact]
    public void Images_are_added_to_the_current_part_and_read_back_by_relationship_id()
    {
        XmlDocument document;
        DocumentContext context = Docx.Open(Docx.Create(Body, Header), out document);
        // Before any other part is read the main part is current, so rId9 resolves to the three
        // picture bytes that Docx.Create stored.
        Assert.Equal(new byte[] { 1, 2, 3 }, context.GetImageData("rId9"));
        // Reading the header makes it the current part, so the new image relationship is created
        // on the header rather than on the main part.
        context.GetXmlDocument("/word/header1.xml");
        Guid id = Guid.NewGuid();

        context.AddImage(id, new byte[] { 4, 5 });

        PackageRelationship relationship = context.GetCurrentPart().GetRelationship("r" + id);
        Assert.StartsWith("/word/media/", relationship.TargetUri.ToString());
        Assert.Equal(new byte[] { 4, 5 }, context.GetImageData("r" + id));
    }
}
