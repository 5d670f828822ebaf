/*
 * Tests the data model. It covers converting object graphs into a DocumentDataSource, the
 * case-insensitive indexer, implicit conversions to item types, registration of custom item types,
 * DataTable import, parsing of field names and the case-insensitive replace helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CaldeMex.Docx;
using CaldeMex.Docx.Data;
using Xunit;

public class DataApiTests
{
    /// <summary>
    /// Order, Customer and Line can refer back to one another, so the test can build reference
    /// cycles for ConvertFrom to meet.
    /// </summary>
    private class Order
    {
        public string Name { get; set; }
        public Customer Customer { get; set; }
        public List<Line> Lines { get; set; }
        public Order Self { get; set; }
    }

    private class Customer
    {
        public string City { get; set; }
        public List<Order> Orders { get; set; }
    }

    private class Line
    {
        public int Quantity { get; set; }
        public List<Line> Siblings { get; set; }
    }

    [Fact]
    public void ConvertFrom_builds_a_data_source_from_nested_objects_lists_and_cycles()
    {
        Order order = new Order { Name = "Ada", Customer = new Customer { City = "London" }, Lines = new List<Line> { new Line { Quantity = 2 }, new Line { Quantity = 5 } } };
        // Each of these three assignments closes a cycle back to an object already on the path
        // from the root.
        order.Self = order;
        order.Customer.Orders = new List<Order> { order };
        order.Lines[0].Siblings = order.Lines;

        DocumentDataSource data = DocumentDataSource.ConvertFrom(order);

        Assert.Equal("Ada", data["Name"].ToString());
        Assert.Equal("London", ((ComplexObjectDataItem)data["Customer"]).InnerObject["City"].ToString());
        TableDataItem lines = Assert.IsType<TableDataItem>(data["Lines"]);
        Assert.Equal(new[] { "2", "5" }, lines.Rows.ConvertAll(row => row["Quantity"].ToString()));
        // Siblings points back to the list being converted, so that member comes out as an empty
        // item instead of being converted again.
        Assert.IsType<EmptyDataItem>(lines.Rows[0]["Siblings"]);
        // Self is the root itself, which likewise becomes an empty item.
        Assert.IsType<EmptyDataItem>(data["Self"]);
        TableDataItem orders = Assert.IsType<TableDataItem>(((ComplexObjectDataItem)data["Customer"]).InnerObject["Orders"]);
        // The root order reappears as the single row of the customer's Orders table. Its Customer,
        // which is already being converted, comes out empty.
        Assert.IsType<EmptyDataItem>(Assert.Single(orders.Rows)["Customer"]);
    }

    [Fact]
    public void Indexer_ignores_case_gives_an_empty_item_for_a_missing_key_and_removes_on_null()
    {
        DocumentDataSource data = new DocumentDataSource();
        data["Name"] = "Ada";

        Assert.Equal("Ada", data["NAME"].ToString());
        Assert.IsType<EmptyDataItem>(data["Other"]);
        // Assigning null under a different case removes the key stored as Name, leaving no keys.
        data["name"] = null;
        Assert.Empty(data.Keys);
    }

    [Fact]
    public void Implicit_conversions_pick_the_item_type()
    {
        DocumentDataSource data = new DocumentDataSource();
        data["Count"] = 5;
        data["Text"] = "x";
        data["Day"] = new DateTime(2020, 1, 2);
        // A null bool? still makes a BooleanDataItem, not an empty item.
        data["Flag"] = (bool?)null;
        data["Link"] = new Uri("http://localhost/");

        Assert.IsType<NumberDataItem>(data["Count"]);
        Assert.IsType<ScalarDataItem>(data["Text"]);
        Assert.IsType<DateDataItem>(data["Day"]);
        Assert.IsType<BooleanDataItem>(data["Flag"]);
        Assert.IsType<HyperLinkDataItem>(data["Link"]);
    }

    private class Money
    {
        public decimal Amount;
    }

    /// <summary>
    /// A custom item keeps its own text in InnerData and returns it from ToString. Its constructor
    /// takes the registered source type.
    /// </summary>
    private class MoneyDataItem : DataItem
    {
        public MoneyDataItem(Money money)
        {
            InnerData = money.Amount + " EUR";
        }

        public override string ToString()
        {
            return (string)InnerData;
        }
    }

    [Fact]
    public void RegisterNewType_wraps_the_type_and_refuses_a_second_registration_or_a_non_item()
    {
        // After registration, DataItem.ConvertFrom wraps a Money in MoneyDataItem, so an amount of
        // 3 becomes "3 EUR".
        DataItem.RegisterNewType(typeof(Money), typeof(MoneyDataItem));

        Assert.Equal("3 EUR", DataItem.ConvertFrom(new Money { Amount = 3 }).ToString());
        Assert.Throws<ArgumentException>(() => DataItem.RegisterNewType(typeof(Money), typeof(MoneyDataItem)));
        // A second registration of Money throws ArgumentException. Pairing Guid with string throws
        // ArgumentOutOfRangeException, since string is not a DataItem.
        Assert.Throws<ArgumentOutOfRangeException>(() => DataItem.RegisterNewType(typeof(Guid), typeof(string)));
    }

    [Fact]
    public void TableDataItem_from_a_DataTable_makes_a_DBNull_cell_empty()
    {
        DataTable table = new DataTable();
        table.Columns.Add("Name");
        table.Rows.Add("Ada");
        // A DBNull.Value cell becomes an EmptyDataItem, and row lookups ignore case, so "name"
        // finds column Name.
        table.Rows.Add(DBNull.Value);

        TableDataItem item = new TableDataItem(table);

        Assert.Equal("Ada", item.Rows[0]["name"].ToString());
        Assert.IsType<EmptyDataItem>(item.Rows[1]["Name"]);
    }

    [Fact]
    public void Parse_reads_type_name_member_calls_and_format()
    {
        // The braces are stripped, a colon ends the type, each ] starts a member call and ->
        // starts the format. Type and name are upper-cased while member calls and format keep
        // their case.
        DataItemName name = DataItemName.Parse("{table:Items]0]Title->N2}");

        Assert.Equal("TABLE", name.Type);
        Assert.Equal("ITEMS", name.Name);
        Assert.Equal(new[] { "0", "Title" }, name.MemberCalls);
        Assert.Equal("N2", name.Format);
        Assert.Equal("TABLE:ITEMS]0]Title->N2", name.ToString());
        // ParseLine finds every braced field of a line in order, while Parse of text with no
        // braces throws IndexOutOfRangeException.
        Assert.Equal(new[] { "A", "B" }, Array.ConvertAll(DataItemName.ParseLine("x {a} y {b}"), found => found.Name));
        Assert.Throws<IndexOutOfRangeException>(() => DataItemName.Parse("no field"));
    }

    [Fact]
    public void ReplaceIgnoreCase_ignores_case_and_does_not_match_inside_its_replacement()
    {
        Assert.Equal("x-x", "A-a".ReplaceIgnoreCase("a", "x"));
        // The replacement is not searched again, so "Aa" inserted for "a" yields no further
        // matches. An empty search string leaves the text unchanged.
        Assert.Equal("Aab", "ab".ReplaceIgnoreCase("a", "Aa"));
        Assert.Equal("ab", "ab".ReplaceIgnoreCase("", "x"));
    }
}
