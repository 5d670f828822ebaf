using System;
using System.Linq;
using System.Xml;

internal sealed partial class RenderEvents
{
    public void AddFieldHandler(EventHandler<NodeEventArgs> handler)
    {
        fieldHandler += handler;
    }

    public void AddTableHandler(EventHandler<NodeEventArgs> handler)
    {
        tableHandler += handler;
    }

    public void AddParagraphHandler(EventHandler<NodeEventArgs> handler)
    {
        paragraphHandler += handler;
    }

    public void AddImageHandler(EventHandler<NodeEventArgs> handler)
    {
        imageHandler += handler;
    }

    /// <summary>
    /// Walks the node's descendants, not the node itself. Each child list is copied first, so that
    /// handlers may change the tree; a child that a handler took out is skipped. A table raises the
    /// table event, a paragraph the paragraph event and then the field event, a drawing the image
    /// event; a node whose handler set Handled is not entered.
    /// </summary>
    public void Process(XmlNode node)
    {
        foreach (XmlNode child in node.ChildNodes.Cast<XmlNode>().ToList())
        {
            if (child.ParentNode != node)
            {
                continue;
            }
            NodeEventArgs args = new NodeEventArgs(child);
            if (child.Name == "w:tbl")
            {
                tableHandler?.Invoke(this, args);
            }
            else if (child.Name == "w:p")
            {
                paragraphHandler?.Invoke(this, args);
                fieldHandler?.Invoke(this, args);
            }
            else if (child.Name == "w:drawing")
            {
                imageHandler?.Invoke(this, args);
            }
            if (!args.GetHandled())
            {
                Process(child);
            }
        }
    }
}

internal sealed partial class NodeEventArgs
{
    public NodeEventArgs(XmlNode node)
    {
        this.node = node;
    }

    public XmlNode GetNode()
    {
        return node;
    }

    public bool GetHandled()
    {
        return handled;
    }

    public void SetHandled(bool value)
    {
        handled = value;
    }
}
