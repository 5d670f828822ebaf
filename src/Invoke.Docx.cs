/*
 * Fills a Word document's XML from data, and also builds a sample data source that lists the
 * fields a template holds. NodeFilter walks a document with RenderEvents handlers. It fills fields
 * through Lookup, which searches the row scopes on the context's stack and then the parameters. It
 * repeats table rows and marked sections once per data row, swaps embedded pictures, and splits
 * paragraphs at breaks at the end. TemplateProcessor walks a template with its own handlers and
 * builds a DataNode tree on a stack above a root node, then flattens the root's children into a
 * DocumentDataSource. XmlNodeQuery and DocumentTransforms select nodes and edit text for both
 * paths, and StreamCipher transforms a byte array in place.
 */
using CaldeMex.Docx;
using CaldeMex.Docx.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;

internal sealed class NodeFilter
{
    /// <summary>
    /// Must be set through SetContext before Apply, because Fields, Lookup and the handlers all
    /// read it; its stack holds the row scopes that Repeat pushes.
    /// </summary>
    private DocumentContext context;
    private DocumentDataSource parameters;
    /// <summary>
    /// Runs that HandleField finds holding a w:br under the Paragraph new-line style, split by
    /// SplitParagraph only after Render has finished.
    /// </summary>
    private List<XmlNode> brokenRuns = new List<XmlNode>();

    public void SetContext(DocumentContext value)
    {
        context = value;
    }

    /// <summary>
    /// Fills the document's fields, data tables, sections and images. The rows of repeated tables
    /// and sections are scopes on the context's data source stack, looked up before the parameters.
    /// </summary>
    public void Apply(XmlDocument document, DocumentDataSource parameters)
    {
        // Kept in a field because the handlers reached from Render get only sender and args, and
        // Lookup falls back to it.
        this.parameters = parameters;
        Render(document);
        // The breaks that fields put into their runs become paragraph breaks once all is filled.
        brokenRuns.ForEach(SplitParagraph);
    }

    private void Render(XmlNode node)
    {
        // Repeat calls Render again on each holder of copies, so every walk builds its own set of
        // handlers.
        RenderEvents events = new RenderEvents();
        events.AddTableHandler(HandleTable);
        events.AddParagraphHandler(HandleSection);
        events.AddFieldHandler(HandleField);
        events.AddImageHandler(HandleImage);
        events.Process(node);
    }

    private DataItemName[] Fields(XmlNode node)
    {
        // InnerText joins the text of every descendant, so this finds fields in a table or
        // paragraph even when the field text spans several runs.
        return DataItemName.ParseMatches(node.InnerText, context.GetDataSource());
    }

    /// <summary>
    /// Looks the name up in the row scopes, innermost first, then in the parameters, which give an
    /// EmptyDataItem for a name they lack.
    /// </summary>
    private DataItem Lookup(DataItemName name)
    {
        foreach (DocumentDataSource scope in context.GetDataSourceStack())
        {
            if (scope.Keys.Contains(name))
            {
                return scope[name];
            }
        }
        return parameters[name];
    }

    /// <summary>
    /// Fills each field in the text of the paragraph's own runs; a node other than the run that
    /// comes back (a hyperlink) takes the run's place.
    /// </summary>
    private void HandleField(object sender, NodeEventArgs args)
    {
        XmlNode paragraph = args.GetNode();
        XmlNamespaceManager manager = DocumentRenderer.CreateNamespaceManager(paragraph.OwnerDocument);
        // Runs of paragraphs nested in this one, as in text boxes, are left to their own paragraph.
        int depth = paragraph.SelectNodes("ancestor-or-self::w:p", manager).Count;
        // Example: a body paragraph has depth 1, so only runs with exactly one w:p ancestor are
        // taken; a run in a text-box paragraph inside it has two and is skipped. ToList fixes the
        // set first, so runs replaced during the loop do not change the iteration.
        foreach (XmlNode run in paragraph.SelectNodes(".//w:r[count(ancestor::w:p) = " + depth + "]", manager).Cast<XmlNode>().ToList())
        {
            // Only this run's own w:t children are read, so a field is filled here only when its
            // whole text lies in one run.
            string text = string.Concat(run.SelectNodes("w:t", manager).Cast<XmlNode>().Select(textNode => textNode.InnerText));
            foreach (DataItemName name in DataItemName.ParseMatches(text, context.GetDataSource()))
            {
                // Parent and next sibling are taken before ApplyToXml, which may change the run;
                // when next is null, InsertBefore appends the result at the end of the parent.
                XmlNode parent = run.ParentNode;
                XmlNode next = run.NextSibling;
                XmlNode result = Lookup(name).ApplyToXml(run, name, context);
                if (result != run)
                {
                    parent.InsertBefore(result, next);
                }
                else if (context.GetNewLineStyle() == NewLineStyle.Paragraph && run.SelectSingleNode("w:br", manager) != null)
                {
                    brokenRuns.Add(run);
                }
            }
        }
    }

    /// <summary>
    /// Repeats a table's template rows once per row of the table that a field in it names. Any
    /// other table is walked like the body.
    /// </summary>
    private void HandleTable(object sender, NodeEventArgs args)
    {
        XmlNode table = args.GetNode();
        // The first field in the table's text that resolves to a TableDataItem names the data.
        // Lookup is used, so a row scope from an enclosing repeat can supply it. If no field
        // qualifies, the event stays unhandled.
        DataItemName name = Fields(table).FirstOrDefault(field => Lookup(field) is TableDataItem);
        if (name == null)
        {
            return;
        }
        args.SetHandled(true);
        XmlNodeQuery query = new XmlNodeQuery();
        query.SetContext(context);
        query.SetDocument(table.OwnerDocument);
        // The rows returned run from the first to the last child holding a table field. The copies
        // go before the first of them, and Repeat then removes the originals, so the copies take
        // the template's place.
        List<XmlNode> rows = query.CollectRenderableNodes(table);
        Repeat(rows, name, rows[0]);
    }

    /// <summary>
    /// A paragraph that opens a section repeats the nodes up to the paragraph that closes it, once
    /// per row of the table named; the marker runs go.
    /// </summary>
    private void HandleSection(object sender, NodeEventArgs args)
    {
        XmlNode open = args.GetNode();
        // Only a field whose type and format match the open marker, as IsMarker checks, opens a
        // section.
        DataItemName name = Fields(open).FirstOrDefault(field => IsMarker(field, -870305782));
        if (name == null)
        {
            return;
        }
        // A close marker pairs only with an open marker of the same Name. Example: inside a
        // section named Items, a marker pair named Notes is copied as part of the body.
        Func<DataItemName, bool> closes = field => IsMarker(field, -870305610) && field.Name == name.Name;
        List<XmlNode> nodes = new List<XmlNode>();
        // The body is the run of following siblings, so the closing paragraph must be at the same
        // level as the opening one.
        XmlNode close = open.NextSibling;
        for (; close != null && !Fields(close).Any(closes); close = close.NextSibling)
        {
            nodes.Add(close);
        }
        // With no closing paragraph, nothing is changed and the open marker stays in place.
        if (close == null)
        {
            return;
        }
        DataItemName end = Fields(close).First(closes);
        // The copies are placed before the closing paragraph, so they sit between the two markers
        // until those are removed below.
        Repeat(nodes, name, close);
        // On the opening paragraph, the marker child and every child after it go. On the closing
        // paragraph, every child before the marker and the marker itself go.
        RemoveMarker(open, name, false);
        RemoveMarker(close, end, true);
    }

    /// <summary>
    /// Only typed fields are compared with the section type, so plain fields never reach a hidden
    /// string.
    /// </summary>
    private static bool IsMarker(DataItemName field, int marker)
    {
        return !string.IsNullOrEmpty(field.Type) && field.Type == ResourceStrings.ResolveString(-870305607)
            && field.Format.ToUpper() == ResourceStrings.ResolveString(marker);
    }

    private void RemoveMarker(XmlNode paragraph, DataItemName marker, bool removeBefore)
    {
        // A paragraph is removed only when RemoveMatchingChildren reports it as emptied and the
        // context asks for empty nodes to go.
        if (DocumentTransforms.RemoveMatchingChildren(paragraph, marker.ToString(true, context.GetDataSource()), removeBefore) == null
            && context.GetRemoveEmptyNodes())
        {
            paragraph.ParentNode.RemoveChild(paragraph);
        }
    }

    /// <summary>
    /// Puts rendered copies of the nodes before the given node once per row of the table named,
    /// with the row in scope as that name, then takes the nodes out.
    /// </summary>
    private void Repeat(List<XmlNode> nodes, DataItemName name, XmlNode before)
    {
        // A name that does not resolve to a table yields no rows, so no copies are made, but the
        // template nodes are still removed at the end.
        TableDataItem table = Lookup(name) as TableDataItem;
        foreach (DocumentDataSource row in table == null ? new List<DocumentDataSource>() : table.Rows)
        {
            DocumentDataSource scope = new DocumentDataSource();
            // The scope is keyed by the bare Name, so fields in the copies that use that name find
            // this row before any outer scope.
            scope[name.Name] = new ComplexObjectDataItem(row);
            // The scope is pushed before Render and popped after it, so only this row's copies see
            // it; nested repeats push above it.
            context.GetDataSourceStack().Push(scope);
            // The copies are rendered inside a holder of the container's kind, standing where they
            // go, so that sections among them find their ends and the document's namespaces apply.
            XmlNode holder = before.ParentNode.InsertBefore(before.ParentNode.CloneNode(false), before);
            nodes.ForEach(node => holder.AppendChild(node.CloneNode(true)));
            Render(holder);
            context.GetDataSourceStack().Pop();
            // Each first child moves to just before the holder, which keeps the order. Example:
            // template nodes A, B and two rows give A1 B1 A2 B2 before the given node.
            while (holder.FirstChild != null)
            {
                before.ParentNode.InsertBefore(holder.FirstChild, holder);
            }
            before.ParentNode.RemoveChild(holder);
        }
        // The originals go last, after every row's copies are in place.
        nodes.ForEach(node => node.ParentNode.RemoveChild(node));
    }

    /// <summary>
    /// Replaces the picture that a drawing embeds when an ImageDataItem is set under its
    /// relationship id; other pictures stay.
    /// </summary>
    private void HandleImage(object sender, NodeEventArgs args)
    {
        // The first descendant that has an r:embed attribute is taken; a drawing without one is
        // left alone.
        XmlElement picture = (XmlElement)args.GetNode().SelectSingleNode(".//*[@r:embed]", DocumentRenderer.CreateNamespaceManager(args.GetNode().OwnerDocument));
        if (picture == null)
        {
            return;
        }
        // The relationship id becomes the lookup name, so the data source keys pictures by
        // relationship id.
        DataItemName name = picture.GetAttribute("embed", Constant.R_NAMESPACE);
        ImageDataItem image = Lookup(name) as ImageDataItem;
        if (image != null)
        {
            image.ApplyToXml(picture, name, context);
        }
    }

    /// <summary>
    /// Ends the run's paragraph at each break in the run; each new paragraph keeps the paragraph's
    /// properties and takes the rest of the run and the runs after it.
    /// </summary>
    private void SplitParagraph(XmlNode run)
    {
        // A run whose parent is not a w:p is left as it is.
        XmlNode paragraph = run.ParentNode;
        if (paragraph.Name != "w:p")
        {
            return;
        }
        XmlNamespaceManager manager = DocumentRenderer.CreateNamespaceManager(run.OwnerDocument);
        XmlNode paragraphProperties = paragraph.SelectSingleNode("w:pPr", manager);
        XmlNode runProperties = run.SelectSingleNode("w:rPr", manager);
        // Breaks are handled from last to first. Each pass moves what follows a break into a new
        // paragraph placed right after the original, so the pieces end in order. Example:
        // a<br/>b<br/>c first moves c out, then b, which lands before c, giving paragraphs a, b,
        // c.
        foreach (XmlNode lineBreak in run.SelectNodes("w:br", manager).Cast<XmlNode>().Reverse().ToList())
        {
            // The shallow clone keeps the paragraph's attributes but none of its children.
            XmlNode next = paragraph.CloneNode(false);
            if (paragraphProperties != null)
            {
                next.AppendChild(paragraphProperties.CloneNode(true));
            }
            XmlNode rest = next.AppendChild(run.CloneNode(false));
            if (runProperties != null)
            {
                rest.AppendChild(runProperties.CloneNode(true));
            }
            // AppendChild moves each node that follows the break into the new run.
            while (lineBreak.NextSibling != null)
            {
                rest.AppendChild(lineBreak.NextSibling);
            }
            run.RemoveChild(lineBreak);
            // The runs after this one in the paragraph follow the split text into the new
            // paragraph.
            while (run.NextSibling != null)
            {
                next.AppendChild(run.NextSibling);
            }
            paragraph.ParentNode.InsertAfter(next, paragraph);
        }
    }
}

/// <summary>
/// Gives one lazily created XmlWriter whose output is discarded.
/// </summary>
internal sealed class XmlReportWriter
{
    private XmlWriter writer;
    private StreamWriter streamWriter;
    private string outputPath;

    /// <summary>
    /// No code writes a report, so the writer goes to an empty sink and outputPath stays unset.
    /// </summary>
    public XmlWriter GetWriter()
    {
        if (writer == null)
        {
            // Stream.Null discards every byte written to it.
            streamWriter = new StreamWriter(Stream.Null);
            writer = XmlWriter.Create(streamWriter);
        }
        return writer;
    }
}

internal sealed partial class DocumentContext
{
    private string path;
    private Package package;
    private DocumentDataSource dataSource;
    private NewLineStyle newLineStyle;
    private XmlNamespaceManager namespaceManager;
    private XmlReportWriter reportWriter;
    /// <summary>
    /// NodeFilter.Repeat pushes a row scope here for each row, and NodeFilter.Lookup searches it
    /// from top to bottom.
    /// </summary>
    private Stack<DocumentDataSource> dataSourceStack;
    private bool ignoreMissingFields;

    /// <summary>
    /// Starts with an empty data source and an empty stack, so both getters return objects before
    /// any setter is called.
    /// </summary>
    public DocumentContext()
    {
        SetDataSource(new DocumentDataSource());
        SetDataSourceStack(new Stack<DocumentDataSource>());
    }
}

internal sealed partial class RenderEvents
{
    /// <summary>
    /// One handler slot for each kind of node; NodeFilter and TemplateProcessor each fill a new
    /// instance before calling Process.
    /// </summary>
    private System.EventHandler<NodeEventArgs> fieldHandler;
    private System.EventHandler<NodeEventArgs> tableHandler;
    private System.EventHandler<NodeEventArgs> paragraphHandler;
    private System.EventHandler<NodeEventArgs> imageHandler;
    private System.EventHandler<NodeEventArgs> nodeHandler;
    private Stack<string> scopes = new Stack<string>();
}

internal sealed partial class NodeEventArgs : EventArgs
{
    /// <summary>
    /// Set by a handler through SetHandled when it has dealt with the node.
    /// </summary>
    private bool handled;
    private XmlNode node;
}

/// <summary>
/// Builds a tree of DataNode objects from a template's fields, tables, sections and images, and
/// turns the root's children into a sample data source.
/// </summary>
internal sealed class TemplateProcessor
{
    private DocumentContext context;
    private string defaultNamespace;
    private XmlNamespaceManager namespaceManager;
    /// <summary>
    /// The root sits at the bottom of nodeStack. Tables and sections are pushed above it while
    /// their content is walked.
    /// </summary>
    private DataNode rootNode;
    private Stack<DataNode> nodeStack;
    private bool embedImages;
    /// <summary>
    /// HandleField skips fields whose namespace is in this list.
    /// </summary>
    private List<string> ignoredNamespaces = new List<string>();

    /// <summary>
    /// Chains to the other constructor with an empty default namespace, then installs a new empty
    /// ignore list.
    /// </summary>
    public TemplateProcessor() : this(string.Empty)
    {
        SetIgnoredNamespaces(new List<string>());
    }

    public TemplateProcessor(string defaultNamespace)
    {
        DataNode root = new DataNode();
        // HandleField compares stack node names with this same resource string to send
        // default-namespace fields to the root.
        root.SetName(ResourceStrings.ResolveString(-870303501));
        rootNode = root;
        nodeStack = new Stack<DataNode>();
        SetDefaultNamespace(defaultNamespace);
        SetContext(new DocumentContext());
        // The root is pushed last, so GetCurrentNode works before any walk.
        nodeStack.Push(rootNode);
    }

    public bool GetEmbedImages()
    {
        return embedImages;
    }

    public void SetEmbedImages(bool value)
    {
        embedImages = value;
    }

    public List<string> GetIgnoredNamespaces()
    {
        return ignoredNamespaces;
    }

    public void SetIgnoredNamespaces(List<string> value)
    {
        ignoredNamespaces = value;
    }

    internal Stack<DataNode> GetNodeStack()
    {
        return nodeStack;
    }

    internal void SetNodeStack(Stack<DataNode> value)
    {
        nodeStack = value;
    }

    /// <summary>
    /// Removes length characters starting at offset start in the joined text of the nodes. It
    /// returns the first node that lost any characters, or null. Example: nodes "abXY" and "Zcd"
    /// with start 2 and length 3: the first node becomes "ab" and start becomes 0, then the second
    /// node becomes "cd", and the first node is returned.
    /// </summary>
    private XmlNode RemoveTextRange(List<XmlNode> textNodes, int start, int length)
    {
        XmlNode firstNode = null;
        foreach (XmlNode textNode in textNodes)
        {
            int count = Math.Min(Math.Max(textNode.InnerText.Length - start, 0), length);
            if (count > 0 && firstNode == null)
            {
                firstNode = textNode;
            }
            if (count > 0)
            {
                textNode.InnerText = textNode.InnerText.Remove(start, count);
            }
            // After a removal the node keeps exactly start characters when the range reached its
            // end, which gives 0 for the next node. Otherwise start goes negative and the loop
            // stops.
            start -= textNode.InnerText.Length;
            length -= count;
            if (start < 0)
            {
                return firstNode;
            }
        }
        return firstNode;
    }

    /// <summary>
    /// Inserts at an offset in the joined text, inside target. A null or absent target matches
    /// nothing, so nothing is inserted.
    /// </summary>
    private void InsertTextAt(List<XmlNode> textNodes, int position, string text, XmlNode target)
    {
        int offset = 0;
        foreach (XmlNode textNode in textNodes)
        {
            if (textNode == target)
            {
                textNode.InnerText = textNode.InnerText.Insert(position - offset, text);
                break;
            }
            offset += textNode.InnerText.Length;
        }
    }

    /// <summary>
    /// Adds an image node under every node on the stack, not only ones with a matching name. It
    /// reads image bytes from the context only while the context's data source has no keys;
    /// otherwise it uses an empty array.
    /// </summary>
    private void HandleImage(object sender, NodeEventArgs args)
    {
        string imageName = args.GetNode().SelectSingleNode(ResourceStrings.ResolveString(-870305718), DocumentRenderer.CreateNamespaceManager(args.GetNode().OwnerDocument)).Attributes[ResourceStrings.ResolveString(-870305423)].Value;
        foreach (DataNode parent in nodeStack)
        {
            DataNode imageNode = new DataNode();
            ImageDataItem image = new ImageDataItem();
            image.Image = GetContext().GetDataSource().Keys.Count == 0 ? GetContext().GetImageData(imageName) : new byte[0];
            image.Name = imageName;
            imageNode.SetItem(image);
            imageNode.SetKind(NodeKind.Image);
            imageNode.SetNodes(new List<XmlNode>(new XmlNode[] { args.GetNode() }));
            imageNode.SetName(ResourceStrings.ResolveString(-870303506) + imageName);
            parent.AddChild(ResourceStrings.ResolveString(-870303506) + imageName, imageNode);
        }
    }

    /// <summary>
    /// Walks the node, then maps each direct child of the root: a scalar to its own name as the
    /// value, an image to its ImageDataItem, and anything else to a one-row TableDataItem from
    /// GetRow. Each field in the result thus shows its own name.
    /// </summary>
    public DocumentDataSource BuildDataSource(XmlNode node, bool includeImages)
    {
        RenderEvents events = new RenderEvents();
        events.AddFieldHandler(HandleField);
        events.AddTableHandler(HandleTable);
        events.AddParagraphHandler(RenderNodeText);
        if (includeImages)
        {
            events.AddImageHandler(HandleImage);
        }
        events.Process(node);
        DocumentDataSource dataSource = new DocumentDataSource();
        foreach (DataNode child in GetRootNode().GetChildren().Values)
        {
            if (child.GetKind() == NodeKind.Scalar)
            {
                dataSource[child.GetName()] = child.GetName();
            }
            else if (child.GetKind() == NodeKind.Image)
            {
                dataSource[child.GetName()] = child.GetItem();
            }
            else
            {
                TableDataItem table = new TableDataItem();
                table.AddRow(child.GetRow());
                dataSource[child.GetName()] = table;
            }
        }
        return dataSource;
    }

    public void RenderNodeText(object sender, NodeEventArgs args)
    {
        // Unless embedImages is set, paragraphs get none of the text rejoining or splitting below.
        if (!GetEmbedImages())
        {
            return;
        }
        XmlNode node = args.GetNode();
        StringBuilder builder = new StringBuilder();
        foreach (XmlNode textNode in node.SelectNodes(ResourceStrings.ResolveString(-870303523), DocumentRenderer.CreateNamespaceManager(node.OwnerDocument)).Cast<XmlNode>().ToList())
        {
            builder.Append(textNode.InnerText);
        }
        string text = builder.ToString();
        List<DataItemName> names = DataItemName.ParseMatches(text, GetContext().GetDataSource()).ToList();
        List<int> positions = new List<int>();
        int position = 0;
        foreach (DataItemName name in names)
        {
            // Each search starts just past the previous hit, so repeated names map to successive
            // positions in order. Matching ignores case under the current culture.
            string field = name.ToString(true, GetContext().GetDataSource());
            // Positions are found before any edit. Removing a field and putting the same text back
            // keeps the total length, so later positions stay valid.
            positions.Add(position = text.IndexOf(field, position, StringComparison.CurrentCultureIgnoreCase));
            position += field.Length;
        }
        if (names.Count != 0)
        {
            List<XmlNode> textNodes = node.SelectNodes(ResourceStrings.ResolveString(-870303523), DocumentRenderer.CreateNamespaceManager(node.OwnerDocument)).Cast<XmlNode>().ToList();
            for (int index = 0; index < positions.Count; index++)
            {
                string fieldText = names[index].ToString(true, GetContext().GetDataSource());
                // Together these take a field whose text spans several text nodes and put it whole
                // into the first of them. Example: "abXY" and "Zcd" with field XYZ at 2 become
                // "abXYZ" and "cd".
                XmlNode firstNode = RemoveTextRange(textNodes, positions[index], fieldText.Length);
                InsertTextAt(textNodes, positions[index], fieldText, firstNode);
            }
        }
        DocumentTransforms.PrepareNode(node);
        // Each selected run is split so that every field in it gets a node of its own.
        foreach (XmlNode run in node.SelectNodes(ResourceStrings.ResolveString(-870305712), DocumentRenderer.CreateNamespaceManager(node.OwnerDocument)))
        {
            DocumentTransforms.ExpandFieldsInNode(run, GetContext());
        }
    }

    private void HandleField(object sender, NodeEventArgs args)
    {
        // The node is marked handled before its fields are read.
        args.SetHandled(true);
        foreach (DataItemName name in DataItemName.ParseMatches(args.GetNode().InnerText, GetContext().GetDataSource()))
        {
            if (GetIgnoredNamespaces().Contains(name.Namespace))
            {
                continue;
            }
            // Fields of the section type are markers; an open marker pushes a section node, which
            // the matching close marker pops.
            if (name.Type == ResourceStrings.ResolveString(-870305607))
            {
                if (name.Format.ToUpper() == ResourceStrings.ResolveString(-870305782))
                {
                    DataNode section = new DataNode();
                    section.SetName(name.Name);
                    section.SetKind(NodeKind.Section);
                    section.SetNodes(new List<XmlNode>(new XmlNode[] { args.GetNode() }));
                    nodeStack.Push(section);
                }
                if (name.Format.ToUpper() == ResourceStrings.ResolveString(-870305610))
                {
                    foreach (DataNode parent in nodeStack)
                    {
                        if (parent.GetName() != name.Namespace
                            && !(parent.GetName() == ResourceStrings.ResolveString(-870303501) && name.Namespace == (GetDefaultNamespace() ?? string.Empty)))
                        {
                            continue;
                        }
                        // This pops the top of the stack, which is the open section, and attaches
                        // it to the node named by the marker's namespace, as for fields.
                        DataNode section = nodeStack.Pop();
                        parent.AddChild(name.Name, section);
                        break;
                    }
                }
            }
            else
            {
                // A node pushed without a name, such as a new table, takes the namespace of the
                // first namespaced field found inside it.
                if (nodeStack.Count != 0 && !GetCurrentNode().HasName() && !string.IsNullOrEmpty(name.Namespace))
                {
                    GetCurrentNode().SetName(name.Namespace);
                }
                bool found = false;
                // The field is added under every stack node named after its namespace. A field in
                // the default namespace also goes under the root; a null default namespace counts
                // as empty.
                foreach (DataNode parent in nodeStack)
                {
                    if (parent.GetName() != name.Namespace
                        && !(parent.GetName() == ResourceStrings.ResolveString(-870303501) && name.Namespace == (GetDefaultNamespace() ?? string.Empty)))
                    {
                        continue;
                    }
                    DataNode field = new DataNode();
                    field.SetKind(NodeKind.Scalar);
                    field.SetNodes(new List<XmlNode>(new XmlNode[] { args.GetNode() }));
                    ScalarDataItem item = new ScalarDataItem(string.Empty);
                    item.Name = name;
                    field.SetItem(item);
                    field.SetName(name.ToString());
                    parent.AddChild(name.ToString(), field);
                    found = true;
                }
                // A field that matches no stack node throws, unless the context ignores missing
                // fields.
                if (!found && !GetContext().GetIgnoreMissingFields())
                {
                    throw new ApplicationException(string.Format(ResourceStrings.ResolveString(-870303541), name));
                }
            }
        }
    }

    /// <summary>
    /// Gathers a table's fields by walking it with a new set of handlers while the table node is on
    /// the stack. The table is then popped and attached to the node below it; an unnamed table's
    /// children are attached there instead.
    /// </summary>
    private void HandleTable(object sender, NodeEventArgs args)
    {
        args.SetHandled(true);
        DataNode table = new DataNode();
        table.SetKind(NodeKind.Table);
        table.SetNodes(new List<XmlNode>(new XmlNode[] { args.GetNode() }));
        nodeStack.Push(table);
        RenderEvents events = new RenderEvents();
        events.AddTableHandler(HandleTable);
        events.AddFieldHandler(HandleField);
        events.AddParagraphHandler(RenderNodeText);
        events.AddImageHandler(HandleImage);
        events.Process(args.GetNode());
        DataNode current = GetCurrentNode();
        nodeStack.Pop();
        // A table is named only when a field inside it carried a namespace (see HandleField).
        // Otherwise its fields count as belonging to the enclosing node.
        if (current.HasName())
        {
            GetCurrentNode().AddChild(current.GetName(), current);
            return;
        }
        foreach (DataNode child in current.GetChildren().Values)
        {
            GetCurrentNode().AddChild(child.GetName(), child);
        }
    }

    public DocumentContext GetContext()
    {
        return context;
    }

    public void SetContext(DocumentContext value)
    {
        context = value;
    }

    public DataNode GetCurrentNode()
    {
        // Peek throws InvalidOperationException when the stack is empty.
        return nodeStack.Peek();
    }

    public string GetDefaultNamespace()
    {
        return defaultNamespace;
    }

    public void SetDefaultNamespace(string value)
    {
        defaultNamespace = value;
    }

    public DataNode GetRootNode()
    {
        return rootNode;
    }

    public void SetRootNode(DataNode value)
    {
        rootNode = value;
    }

    public XmlNamespaceManager GetNamespaceManager()
    {
        return namespaceManager;
    }

    public void SetNamespaceManager(XmlNamespaceManager value)
    {
        namespaceManager = value;
    }

    internal void ProcessNode(XmlNode node)
    {
        BuildDataSource(node, true);
    }
}

internal sealed partial class DataNode
{
    /// <summary>
    /// Child nodes keyed by DataItemName; TemplateProcessor adds fields under name.ToString() and
    /// sections under their Name.
    /// </summary>
    private Dictionary<DataItemName, DataNode> children;
    private DataItem item;
    private string name;
    private NodeKind kind;
    private List<XmlNode> nodes;

    public DataNode()
    {
        SetChildren(new Dictionary<DataItemName, DataNode>());
        SetName(ResourceStrings.ResolveString(-870305313));
    }

    /// <summary>
    /// The node takes the text form of the item's Name as its own name.
    /// </summary>
    public static implicit operator DataNode(DataItem value)
    {
        DataNode node = new DataNode();
        node.SetName(value.Name.ToString());
        node.SetItem(value);
        return node;
    }

    /// <summary>
    /// The string serves as both the scalar value and the node's name.
    /// </summary>
    public static implicit operator DataNode(string value)
    {
        DataNode node = new DataNode();
        node.SetItem(new ScalarDataItem(value));
        node.SetName(value);
        return node;
    }

    public override string ToString()
    {
        return GetName();
    }
}

partial class XmlNodeQuery
{
    private DocumentContext context;
    private XmlDocument document;
    private DocumentDataSource dataSource;

    /// <summary>
    /// Walks the children from the end and stops at the first one holding a table field. After the
    /// final reverse, it returns the nodes after the last such child, in document order.
    /// </summary>
    public List<XmlNode> CollectLeadingNodes(XmlNode node)
    {
        List<XmlNode> collected = new List<XmlNode>();
        List<XmlNode> children = new List<XmlNode>(SelectChildNodes(node).Cast<XmlNode>());
        children.Reverse();
        foreach (XmlNode child in children)
        {
            if (HasMatchingField(child, GetContext()))
            {
                break;
            }
            collected.Add(child);
        }
        collected.Reverse();
        return collected;
    }

    /// <summary>
    /// Returns the children that come before the first one holding a table field.
    /// </summary>
    public List<XmlNode> CollectPrecedingNodes(XmlNode node)
    {
        List<XmlNode> collected = new List<XmlNode>();
        foreach (XmlNode child in SelectChildNodes(node))
        {
            if (HasMatchingField(child, GetContext()))
            {
                break;
            }
            collected.Add(child);
        }
        return collected;
    }

    public XmlNodeList SelectNamedNodes(XmlNode node)
    {
        return node.SelectNodes(ResourceStrings.ResolveString(-870305689), CreateNamespaceManager());
    }

    public XmlNodeList SelectChildNodes(XmlNode node)
    {
        return node.SelectNodes(ResourceStrings.ResolveString(-870303591), CreateNamespaceManager());
    }

    /// <summary>
    /// Keeps the span from the first to the last child holding a table field. Example: children h,
    /// r1, r2, f, where only r1 and r2 hold fields, give [r1, r2]. If no child matches, both lists
    /// hold every child and the result is empty.
    /// </summary>
    public List<XmlNode> CollectRenderableNodes(XmlNode node)
    {
        NodeListHolder holder = new NodeListHolder();
        holder.nodes = new List<XmlNode>(SelectChildNodes(node).Cast<XmlNode>());
        CollectLeadingNodes(node).ForEach(holder.ExcludeLeading);
        CollectPrecedingNodes(node).ForEach(holder.ExcludePreceding);
        return holder.nodes;
    }

    /// <summary>
    /// Matches checks the data source of the context passed in, so row scopes on the stack are not
    /// consulted here.
    /// </summary>
    private bool HasMatchingField(XmlNode node, DocumentContext context)
    {
        ContextHolder holder = new ContextHolder();
        holder.context = context;
        return DataItemName.ParseMatches(node.InnerText, GetContext().GetDataSource()).Any(holder.Matches);
    }

    public DocumentContext GetContext()
    {
        return context;
    }

    public void SetContext(DocumentContext value)
    {
        context = value;
    }

    public XmlDocument GetDocument()
    {
        return document;
    }

    public void SetDocument(XmlDocument value)
    {
        document = value;
    }

    internal DocumentDataSource GetDataSource()
    {
        return dataSource;
    }

    internal void SetDataSource(DocumentDataSource value)
    {
        dataSource = value;
    }

    /// <summary>
    /// A new manager is built on each call from GetDocument's name table, so SetDocument must come
    /// before any selection.
    /// </summary>
    public XmlNamespaceManager CreateNamespaceManager()
    {
        XmlNamespaceManager manager = new XmlNamespaceManager(GetDocument().NameTable);
        manager.AddNamespace(ResourceStrings.ResolveString(-870304320), ResourceStrings.ResolveString(-870304332));
        return manager;
    }
}

internal static class DocumentTransforms
{
    /// <summary>
    /// Makes sure the node's first child is a properties element, creating one in front if needed.
    /// It then appends a hidden-setting element and wraps the node in a new element whose attribute
    /// carries a prefix plus the Guid. AppendChild takes the node out of its old parent, so the
    /// caller must place the returned wrapper.
    /// </summary>
    internal static XmlNode WrapNodeWithId(XmlNode node, Guid id)
    {
        if (node.ChildNodes.Count == 0 || node.ChildNodes[0].Name != ResourceStrings.ResolveString(-870303457))
        {
            node.PrependChild(node.OwnerDocument.CreateElement(ResourceStrings.ResolveString(-870304320), ResourceStrings.ResolveString(-870303598), ResourceStrings.ResolveString(-870304332)));
        }
        XmlNode properties = node.ChildNodes[0];
        XmlElement hidden = properties.OwnerDocument.CreateElement(ResourceStrings.ResolveString(-870304320), ResourceStrings.ResolveString(-870303604), ResourceStrings.ResolveString(-870304332));
        hidden.SetAttribute(ResourceStrings.ResolveString(-870303621), ResourceStrings.ResolveString(-870304332), ResourceStrings.ResolveString(-870304304));
        properties.AppendChild(hidden);
        XmlElement wrapper = node.OwnerDocument.CreateElement(ResourceStrings.ResolveString(-870304320), ResourceStrings.ResolveString(-870303627), ResourceStrings.ResolveString(-870304332));
        wrapper.SetAttribute(ResourceStrings.ResolveString(-870303643), ResourceStrings.ResolveString(-870303652), ResourceStrings.ResolveString(-870305425) + id);
        wrapper.AppendChild(node);
        return wrapper;
    }

    /// <summary>
    /// Works on a deep copy, so the original node keeps its children.
    /// </summary>
    internal static XmlNode CloneWithoutMarkers(XmlNode node)
    {
        XmlNode clone = node.CloneNode(true);
        foreach (XmlNode marker in clone.SelectNodes(ResourceStrings.ResolveString(-870303477), DocumentRenderer.CreateNamespaceManager(node.OwnerDocument)))
        {
            clone.RemoveChild(marker);
        }
        return clone;
    }

    /// <summary>
    /// Each copy goes right after the node passed in, and it is returned, so chained calls keep
    /// their pieces in order. HTML encoding keeps characters such as &lt; and &amp; from breaking
    /// the added markup.
    /// </summary>
    internal static XmlNode InsertTextAfter(string text, XmlNode node)
    {
        XmlNode copy = CloneWithoutMarkers(node);
        node.ParentNode.InsertAfter(copy, node);
        copy.InnerXml += string.Format(ResourceStrings.ResolveString(-870303722), HttpUtility.HtmlEncode(text));
        return copy;
    }

    internal static void PrepareNode(XmlNode node)
    {
    }

    /// <summary>
    /// Splits the node's text so that each field sits in its own copy. Example: text "ab", field F,
    /// "cd" becomes three copies after the node holding "ab", F and "cd", and then the original is
    /// removed. A node with no fields is left unchanged.
    /// </summary>
    internal static void ExpandFieldsInNode(XmlNode node, DocumentContext context)
    {
        StringBuilder builder = new StringBuilder();
        foreach (XmlNode textNode in node.SelectNodes(ResourceStrings.ResolveString(-870303477), DocumentRenderer.CreateNamespaceManager(node.OwnerDocument)))
        {
            builder.Append(textNode.InnerText);
        }
        string text = builder.ToString();
        bool expanded = false;
        XmlNode current = node;
        while (DataItemName.ParseMatches(text, context.GetDataSource()).Count() != 0)
        {
            expanded = true;
            string field = DataItemName.ParseMatches(text, context.GetDataSource())[0].ToString(true, context.GetDataSource());
            // The search upper-cases both strings, so a field written in any case is found.
            int index = text.ToUpper().IndexOf(field.ToUpper());
            if (index != 0)
            {
                current = InsertTextAfter(text.Substring(0, index), current);
            }
            current = InsertTextAfter(field, current);
            text = text.Substring(index + field.Length);
        }
        if (text.Length != 0 && expanded)
        {
            InsertTextAfter(text, current);
        }
        if (expanded)
        {
            node.ParentNode.RemoveChild(node);
        }
    }

    /// <summary>
    /// Children are listed first, so removing them does not disturb the loop. With removeBefore
    /// false, a child before the first match stays and everything after it goes. With true,
    /// children before the match go and later ones stay. Every matching child is removed. Example:
    /// children a, M, b give M, b removed, or a, M removed.
    /// </summary>
    public static XmlNode RemoveMatchingChildren(XmlNode node, string text, bool removeBefore)
    {
        bool found = false;
        foreach (XmlNode child in node.ChildNodes.Cast<XmlNode>().ToList())
        {
            if (child.Name == ResourceStrings.ResolveString(-870305712) && child.InnerText.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                found = true;
                node.RemoveChild(child);
            }
            else if (removeBefore ^ found)
            {
                node.RemoveChild(child);
            }
        }
        if (node.SelectNodes(ResourceStrings.ResolveString(-870305712), DocumentRenderer.CreateNamespaceManager(node.OwnerDocument)).Count == 0)
        {
            return null;
        }
        // A node of the resource-named kind that is left with empty text after removing earlier
        // children also counts as emptied.
        if (node.Name == ResourceStrings.ResolveString(-870305683) && node.InnerText == string.Empty && removeBefore)
        {
            return null;
        }
        return node;
    }
}

internal static class StreamCipher
{
    /// <summary>
    /// Changes data in place and returns the same array; key must hold at least three bytes. The
    /// starting state mixes key[0], key[2] and a chaining byte derived from the data length and
    /// key[1].
    /// </summary>
    public static byte[] ApplyKeystream(byte[] key, byte[] data)
    {
        byte seed = key[1];
        int length = data.Length;
        byte previous = (byte)((length + 11) ^ (seed + 7));
        uint state = (key[0] | (uint)key[2] << 8) + ((uint)previous << 3);
        ushort bits = 0;
        for (int index = 0; index < length; index++)
        {
            // One linear congruential step gives 16 bits for two bytes: the low byte masks the
            // even index and the high byte the odd one that follows.
            if ((index & 1) == 0)
            {
                state = state * 214013u + 2531011u;
                bits = (ushort)(state >> 16);
            }
            byte mask = (byte)bits;
            bits >>= 8;
            byte current = data[index];
            // Each byte is XORed with key[1], the mask and the previous input byte plus 3; the
            // chain uses the unmodified input byte.
            data[index] = (byte)(current ^ seed ^ (previous + 3) ^ mask);
            previous = current;
        }
        return data;
    }
}

internal sealed partial class XmlNodeQuery
{
    private sealed partial class NodeListHolder
    {
        public List<XmlNode> nodes;

        /// <summary>
        /// Both methods remove the first occurrence of the node from the list.
        /// </summary>
        public void ExcludeLeading(XmlNode node)
        {
            nodes.Remove(node);
        }

        public void ExcludePreceding(XmlNode node)
        {
            nodes.Remove(node);
        }
    }
}

internal sealed partial class XmlNodeQuery
{
    private sealed partial class ContextHolder
    {
        public DocumentContext context;

        /// <summary>
        /// True when the context's data source holds a table under the name.
        /// </summary>
        public bool Matches(DataItemName name)
        {
            return context.GetDataSource()[name] is TableDataItem;
        }
    }
}
