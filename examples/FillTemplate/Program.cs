using System;
using System.IO;
using CaldeMex.Docx;

// Fills template.docx, which ships beside this file, from an object, into filled.docx.
string template = Path.Combine(AppContext.BaseDirectory, "template.docx");
Console.WriteLine("Colours used: " + string.Join(", ", DocumentRenderer.GetColorsUsed(template)));

File.Copy(template, "filled.docx", true);
DocumentDataSource data = DocumentDataSource.ConvertFrom(new { Name = "Ada Lovelace", Total = 1234.5m, Customer = new { City = "London" } });
DocumentRenderer.ProcessDocument("filled.docx", data);
Console.WriteLine("Wrote filled.docx");
