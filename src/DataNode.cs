using CaldeMex.Docx;
using CaldeMex.Docx.Data;
using System.Collections.Generic;
using System.Xml;

internal enum NodeKind
{
    Scalar,
    Image,
    Table,
    Section
}

internal sealed partial class DataNode
{
    public Dictionary<DataItemName, DataNode> GetChildren()
    {
        return children;
    }

    public void SetChildren(Dictionary<DataItemName, DataNode> value)
    {
        children = value;
    }

    public DataItem GetItem()
    {
        return item;
    }

    public void SetItem(DataItem value)
    {
        item = value;
    }

    public string GetName()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
    }

    public NodeKind GetKind()
    {
        return kind;
    }

    public void SetKind(NodeKind value)
    {
        kind = value;
    }

    public void SetNodes(List<XmlNode> value)
    {
        nodes = value;
    }

    /// <summary>
    /// True once the node's name differs from the one the constructor gives.
    /// </summary>
    public bool HasName()
    {
        return GetName() != ResourceStrings.ResolveString(-870305313);
    }

    public void AddChild(DataItemName key, DataNode child)
    {
        children[key] = child;
    }

    /// <summary>
    /// A data source of the children's items, by name.
    /// </summary>
    public DocumentDataSource GetRow()
    {
        DocumentDataSource row = new DocumentDataSource();
        foreach (KeyValuePair<DataItemName, DataNode> child in children)
        {
            row[child.Key] = child.Value.GetItem();
        }
        return row;
    }

    /// <summary>
    /// For a table or a section, a table with the one row that the children make; else null.
    /// </summary>
    public TableDataItem GetTableDataItem()
    {
        if (kind != NodeKind.Table && kind != NodeKind.Section)
        {
            return null;
        }
        TableDataItem table = new TableDataItem();
        table.AddRow(GetRow());
        return table;
    }

    /// <summary>
    /// A data source that holds the node's own item under its name, so an image keeps its bytes.
    /// </summary>
    public DocumentDataSource GetRowDetails()
    {
        DocumentDataSource details = new DocumentDataSource();
        details[GetName()] = GetItem();
        return details;
    }
}
