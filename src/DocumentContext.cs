using CaldeMex.Docx;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;

internal sealed partial class DocumentContext
{
    private Dictionary<string, XmlDocument> documents = new Dictionary<string, XmlDocument>();
    private bool removeEmptyNodes;

    public DocumentDataSource GetDataSource()
    {
        return dataSource;
    }

    public void SetDataSource(DocumentDataSource value)
    {
        dataSource = value;
    }

    public NewLineStyle GetNewLineStyle()
    {
        return newLineStyle;
    }

    public void SetNewLineStyle(NewLineStyle value)
    {
        newLineStyle = value;
    }

    /// <summary>
    /// The row scopes of the tables and sections being repeated, the innermost on top.
    /// </summary>
    public Stack<DocumentDataSource> GetDataSourceStack()
    {
        return dataSourceStack;
    }

    public void SetDataSourceStack(Stack<DocumentDataSource> value)
    {
        dataSourceStack = value;
    }

    public bool GetRemoveEmptyNodes()
    {
        return removeEmptyNodes;
    }

    public void SetRemoveEmptyNodes(bool value)
    {
        removeEmptyNodes = value;
    }

    public bool GetIgnoreMissingFields()
    {
        return ignoreMissingFields;
    }

    public XmlReportWriter GetReportWriter()
    {
        if (reportWriter == null)
        {
            reportWriter = new XmlReportWriter();
        }
        return reportWriter;
    }

    public void SetPackage(Package value)
    {
        package = value;
    }

    /// <summary>
    /// Names the header and footer parts that the main document part relates to.
    /// </summary>
    public List<string> GetOpenXmlDocuments()
    {
        return GetPart(Constant.DOCUMENT_XML).GetRelationships()
            .Where(relationship => relationship.RelationshipType == Constant.R_NAMESPACE + "/header" || relationship.RelationshipType == Constant.R_NAMESPACE + "/footer")
            .Select(relationship => PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri).ToString())
            .ToList();
    }

    /// <summary>
    /// Loads a part's XML once, keeping its whitespace, and makes it the current part.
    /// </summary>
    public XmlDocument GetXmlDocument(string name)
    {
        path = name;
        if (!documents.ContainsKey(name))
        {
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            using (Stream stream = GetPart(name).GetStream(FileMode.Open, FileAccess.Read))
            {
                document.Load(stream);
            }
            documents[name] = document;
        }
        return documents[name];
    }

    public void SetXmlDocument(string name, XmlDocument document)
    {
        documents[name] = document;
    }

    /// <summary>
    /// Writes every kept document back into its part.
    /// </summary>
    public Package Save()
    {
        foreach (KeyValuePair<string, XmlDocument> document in documents)
        {
            using (Stream stream = GetPart(document.Key).GetStream(FileMode.Create, FileAccess.Write))
            {
                document.Value.Save(stream);
            }
        }
        return package;
    }

    /// <summary>
    /// The current part: the one whose XML was read last.
    /// </summary>
    public PackagePart GetCurrentPart()
    {
        return GetPart(path);
    }

    /// <summary>
    /// Relates the current part to an external hyperlink under the id that WrapNodeWithId writes.
    /// </summary>
    public void AddHyperlink(Guid id, string url)
    {
        GetCurrentPart().CreateRelationship(new Uri(url, UriKind.RelativeOrAbsolute), TargetMode.External, Constant.R_NAMESPACE + "/hyperlink", ResourceStrings.ResolveString(-870305425) + id);
    }

    /// <summary>
    /// Adds an image part with the bytes and relates the current part to it under "r" + id.
    /// </summary>
    public void AddImage(Guid id, byte[] image)
    {
        PackagePart part = package.CreatePart(new Uri("/word/media/" + id + ".png", UriKind.Relative), "image/png");
        using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
        {
            stream.Write(image, 0, image.Length);
        }
        GetCurrentPart().CreateRelationship(part.Uri, TargetMode.Internal, Constant.R_NAMESPACE + "/image", "r" + id);
    }

    /// <summary>
    /// Reads the bytes of the part that the current part's relationship targets.
    /// </summary>
    public byte[] GetImageData(string id)
    {
        PackageRelationship relationship = GetCurrentPart().GetRelationship(id);
        using (Stream stream = package.GetPart(PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri)).GetStream(FileMode.Open, FileAccess.Read))
        using (MemoryStream bytes = new MemoryStream())
        {
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }
    }

    private PackagePart GetPart(string name)
    {
        return package.GetPart(new Uri(name, UriKind.Relative));
    }
}
