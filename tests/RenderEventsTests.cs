/*
 * Checks the order in which RenderEvents.Process raises its handlers on a small body tree. It also
 * checks that Process neither enters a table whose handler set Handled nor visits a paragraph
 * removed during the walk.
 */
using System.Collections.Generic;
using System.Xml;
using Xunit;

public class RenderEventsTests
{
    [Fact]
    public void Process_raises_events_in_order_skips_handled_and_removed_nodes()
    {
        XmlDocument document = new XmlDocument();
        document.LoadXml("<w:body xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:p/><w:tbl><w:tr><w:tc><w:p/></w:tc></w:tr></w:tbl>"
            + "<w:p><w:r><w:drawing/></w:r></w:p><w:p w:rsidR=\"gone\"/></w:body>");
        List<string> raised = new List<string>();
        RenderEvents events = new RenderEvents();
        events.AddParagraphHandler((sender, args) => raised.Add("paragraph"));
        events.AddFieldHandler((sender, args) =>
        {
            raised.Add("field");
            XmlNode next = args.GetNode().NextSibling;
            if (next != null && next.Attributes["w:rsidR"] != null)
            {
                next.ParentNode.RemoveChild(next);
            }
        });
        events.AddTableHandler((sender, args) => { raised.Add("table"); args.SetHandled(true); });
        events.AddImageHandler((sender, args) => raised.Add("image"));

        events.Process(document.DocumentElement);

        // The paragraph inside the table raises nothing because the table handler set Handled. The
        // last paragraph, removed by the field handler of the paragraph before it, raises nothing
        // either.
        Assert.Equal(new[] { "paragraph", "field", "table", "paragraph", "field", "image" }, raised);
    }
}
