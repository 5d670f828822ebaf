using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Xml;
using CaldeMex.Docx;

/// <summary>
/// Builds small .docx packages in memory for the tests.
/// </summary>
internal static class Docx
{
    internal const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Namespaces = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"" + Relationships
        + "\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"";

    /// <summary>
    /// A package whose main part holds the body, with a header part when one is given and the
    /// picture bytes under relationship rId9.
    /// </summary>
    internal static MemoryStream Create(string body, string header = null)
    {
        MemoryStream stream = new MemoryStream();
        using (Package package = Package.Open(stream, FileMode.Create))
        {
            PackagePart main = AddPart(package, "/word/document.xml", "document.main", "<w:document " + Namespaces + "><w:body>" + body + "</w:body></w:document>");
            package.CreateRelationship(main.Uri, TargetMode.Internal, Relationships + "/officeDocument");
            if (header != null)
            {
                PackagePart headerPart = AddPart(package, "/word/header1.xml", "header", "<w:hdr " + Namespaces + ">" + header + "</w:hdr>");
                main.CreateRelationship(headerPart.Uri, TargetMode.Internal, Relationships + "/header", "rId8");
            }
            PackagePart picture = package.CreatePart(new System.Uri("/word/media/image1.png", System.UriKind.Relative), "image/png");
            picture.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
            main.CreateRelationship(picture.Uri, TargetMode.Internal, Relationships + "/image", "rId9");
        }
        stream.Position = 0;
        return stream;
    }

    private static PackagePart AddPart(Package package, string name, string type, string xml)
    {
        PackagePart part = package.CreatePart(new System.Uri(name, System.UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml." + type + "+xml");
        byte[] bytes = Encoding.UTF8.GetBytes(xml);
        part.GetStream().Write(bytes, 0, bytes.Length);
        return part;
    }

    /// <summary>
    /// A context over the package, opened for writing, with the main part read and current.
    /// </summary>
    internal static DocumentContext Open(Stream stream, out XmlDocument document)
    {
        DocumentContext context = new DocumentContext();
        context.SetPackage(Package.Open(stream, FileMode.Open, FileAccess.ReadWrite));
        document = context.GetXmlDocument(Constant.DOCUMENT_XML);
        return context;
    }

    /// <summary>
    /// Fills the body through NodeFilter.Apply, with the context set up as ProcessDocument sets it.
    /// </summary>
    internal static XmlDocument Render(string body, DocumentDataSource data, out DocumentContext context)
    {
        XmlDocument document;
        context = Open(Create(body), out document);
        context.SetDataSource(data);
        context.SetNewLineStyle(data.NewLineStyle);
        NodeFilter filter = new NodeFilter();
        filter.SetContext(context);
        filter.Apply(document, data);
        return document;
    }

    internal static string Run(string text)
    {
        return "<w:r><w:t xml:space=\"preserve\">" + text + "</w:t></w:r>";
    }
}
