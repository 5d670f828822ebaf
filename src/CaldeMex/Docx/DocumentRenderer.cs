using System;
using System.Xml;
using System.IO;
using System.IO.Packaging;
using System.Collections.Generic;
using CaldeMex.Docx.Data;

namespace CaldeMex.Docx
{
    /// <summary>
    /// Enum to represent inserting a <![CDATA[new line character <br />]]> or a new paragraph.
    /// </summary>
    public enum NewLineStyle
    {
        /// <summary>
        /// <![CDATA[&nbsp;break (<br />)]]>
        /// </summary>
        Br,
        /// <summary>
        /// A paragraph break with the spacing and layout of the paragraph being used.
        /// </summary>
        Paragraph
    }
    public static class DocumentRenderer
    {
        /// <summary>
        /// Use this method to get a dictionary that holds all the merge fields (textual and tables) within the content controls from the given document
        /// </summary>
        /// <param name="filenames">the list of filenames whose parameters need to be loaded</param>
        public static DocumentDataSource GetDocumentParameters(params string[] filenames)
        {
            // The default tokens are taken from a freshly constructed DocumentDataSource, so they
            // follow whatever that class sets as its defaults.
            return (GetDocumentParameters(new DocumentDataSource().StartingToken, new DocumentDataSource().EndingToken, filenames));

        }
        /// <summary>
        /// Use this method to get a dictionary that holds all the merge fields (textual and tables) within the content controls from the given document
        /// </summary>
        /// <param name="startingToken">Starting token</param>
        /// <param name="endingToken">Ending token</param>
        /// <param name="filenames">the list of filenames whose parameters need to be loaded</param>
        public static DocumentDataSource GetDocumentParameters(string startingToken, string endingToken, params string[] filenames)
        {
            // Entries are merged across all files by name. When two files define the same field,
            // the one from the later file overwrites the earlier one.
            Dictionary<DataItemName, DataItem> allDictionary = new Dictionary<DataItemName, DataItem>();
            foreach (string file in filenames)
            {
                // Each file is opened read-only and closed before the next one is read.
                using (var stream = File.OpenRead(file))
                {
                    var dataSource = GetDocumentParameters(stream, startingToken, endingToken);
                    foreach (var item in dataSource.GetSource())
                    {
                        allDictionary[item.Key] = item.Value;
                    }
                }
            }
            return (new DocumentDataSource(allDictionary));
        }
        /// <summary>
        /// Use this method to get a dictionary that holds all the merge fields (textual and tables) within the content controls from the given document
        /// </summary>
        /// <param name="stream">The stream from a Word template file</param>
        /// <returns>An instance of <see cref="DocumentDataSource"/></returns>
        public static DocumentDataSource GetDocumentParameters(Stream stream)
        {
            return (GetDocumentParameters(stream, new DocumentDataSource().StartingToken, new DocumentDataSource().EndingToken));
        }
        /// <summary>
        /// Use this method to get a dictionary that holds all the merge fields (textual and tables) within the content controls from the given document
        /// </summary>
        /// <param name="stream">The stream from a Word template file</param>
        /// <param name="startToken">Token that is used before the starting of the tag name</param>
        /// <param name="endToken">Token that is used after the end of the tag name</param>
        /// <returns>An instance of <see cref="DocumentDataSource"/></returns>
        public static DocumentDataSource GetDocumentParameters(Stream stream, string startToken, string endToken)
        {
            var context = new DocumentContext();
            using var package = Package.Open(stream);
            context.SetPackage(package);
            var documentList = context.GetOpenXmlDocuments();
            // The main document part is appended after the other Open XML parts, so it is always
            // processed last.
            documentList.Add(Constant.DOCUMENT_XML);
            var documentParametersDictionary = new Dictionary<DataItemName, DataItem>();
            // Append all the merge field and table details to a dictionary
            foreach (var item in documentList)
            {
                var xmlDocument = context.GetXmlDocument(item);
                var processor = new TemplateProcessor();
                processor.SetContext(context);
                // The token pair is handed to the processor through the shared context rather than
                // as an argument, so each part's processor gets a fresh data source carrying these
                // tokens.
                processor.GetContext().SetDataSource(new DocumentDataSource { StartingToken = startToken, EndingToken = endToken });
                processor.ProcessNode(xmlDocument);
                foreach (var param in processor.GetRootNode().GetChildren())
                {
                    // A parameter without table data is wrapped in a one-row table. This way every
                    // value in the result is a TableDataItem, whether it came from a plain field
                    // or a table.
                    if (param.Value.GetTableDataItem() == null)
                    {
                        TableDataItem tableDataItem = new TableDataItem();
                        tableDataItem.AddRow(param.Value.GetRowDetails());
                        documentParametersDictionary[param.Key] = tableDataItem;
                    }
                    else
                    {
                        documentParametersDictionary[param.Key] = param.Value.GetTableDataItem();
                    }
                }
            }
            return (new DocumentDataSource(documentParametersDictionary));
        }
        /// <summary>
        /// Retrieves all the colors in the hex format used within the document.
        /// </summary>
        /// <param name="filename">the file whose colors are to be loaded</param>
        /// <returns>returns an list of hex representation of colors</returns>
        public static string[] GetColorsUsed(string filename)
        {
            using (var stream = File.OpenRead(filename))
            {
                return (GetColorsUsed(stream));
            }
        }
        /// <summary>
        /// Retrieves all the colors in the hex format used within the document.
        /// </summary>
        /// <param name="stream">The stream from a Word template file</param>
        /// <returns>returns an list of hex representation of colors</returns>
        public static string[] GetColorsUsed(Stream stream)
        {
            DocumentContext context = new DocumentContext();
            using var package = Package.Open(stream);
            context.SetPackage(package);
            List<string> listOfDocuments = context.GetOpenXmlDocuments();
            listOfDocuments.Add(Constant.DOCUMENT_XML);
            List<string> colorList = new List<string>();
            foreach (string fileName in listOfDocuments)
            {
                XmlDocument document = context.GetXmlDocument(fileName);
                // Text colours are read from the w:val attribute of each run property colour
                // element, across every part.
                XmlNodeList colorNodeList = document.SelectNodes(@"//w:rPr/w:color", DocumentRenderer.CreateNamespaceManager(document));
                foreach (XmlNode item in colorNodeList)
                {
                    // Each colour is kept only once, and the list preserves first-seen order
                    // across parts.
                    if (!colorList.Contains(item.Attributes[Constant.W_VALUE_ATTRIBUTE].Value))
                    {
                        colorList.Add(item.Attributes[Constant.W_VALUE_ATTRIBUTE].Value);
                    }
                }
                // A shading's colour is its w:fill attribute (w:val is its pattern); shading and
                // text colours share one de-duplicated list.
                XmlNodeList shadingList = document.SelectNodes(@"//w:shd[@w:fill]", DocumentRenderer.CreateNamespaceManager(document));
                foreach (XmlNode item in shadingList)
                {
                    if (!colorList.Contains(item.Attributes["w:fill"].Value))
                    {
                        colorList.Add(item.Attributes["w:fill"].Value);
                    }
                }
            }
            return (colorList.ToArray());
        }

        /// <summary>
        /// Creates the commonly used name spaces in the word template
        /// </summary>
        /// <returns>an instance of <see cref="XmlNamespaceManager"/></returns>
        internal static XmlNamespaceManager CreateNamespaceManager(XmlDocument document)
        {
            // The manager is bound to the document's own name table so the prefixes resolve
            // against that document's XPath queries.
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
            namespaceManager.AddNamespace(Constant.W_PREFIX, Constant.WORD_NAMESPACE);
            namespaceManager.AddNamespace(Constant.DOCX_PREFIX, Constant.DOCX_NAMESPACE);
            namespaceManager.AddNamespace(Constant.R_PREFIX, Constant.R_NAMESPACE);
            return (namespaceManager);
        }
        /// <summary>
        /// Processes the word <![CDATA[document template (The document must be in .dotx or .docx (new or existing document generated from a new document template)]]> and populates the cc tags with the data from the given DocumentDataSource object
        /// </summary>
        /// <param name="docxTemplateStream">The stream from a Word template file</param>
        /// <param name="parameters"><see cref="DocumentDataSource"/></param>
        /// <returns>A <see cref="Stream"/> with the document object replaced instead of template object </returns>
        public static Stream ProcessDocument(Stream docxTemplateStream, DocumentDataSource parameters)
        {
            // The caller's data source is changed here. CurrentDate is overwritten with the local
            // time on every call, replacing any value supplied.
            parameters[DataItemName.CurrentDate] = DateTime.Now;
            // The package is opened read-write on the caller's stream, so the filled document is
            // written back into that same stream.
            using (var package = Package.Open(docxTemplateStream, FileMode.Open, FileAccess.ReadWrite))
            {
                var context = new DocumentContext();
                context.SetPackage(package);
                context.SetDataSource(parameters);
                context.SetNewLineStyle(parameters.NewLineStyle);
                List<string> listOfDocuments = context.GetOpenXmlDocuments();
                listOfDocuments.Add(Constant.DOCUMENT_XML);
                listOfDocuments.ForEach((item) =>
                {
                    context.SetXmlDocument(item, DocumentRenderer.ModifyDocument(context.GetXmlDocument(item), parameters, context));
                });
                context.Save().Close();
            }
            // The stream is rewound after the package is closed, so the caller can read the result
            // from the start.
            docxTemplateStream.Seek(0, SeekOrigin.Begin);
            return (docxTemplateStream);
        }
        /// <summary>
        /// Processes the word document template <![CDATA[(The document must be in .dotx or .docx (new or existing document generated from a new document template)]]> and updates the fields with the values given in the <see cref="DocumentDataSource"/> object given on the file system.
        /// </summary>
        /// <param name="fileName">Absolute path of the filename</param>
        /// <param name="parameters"><see cref="DocumentDataSource"/></param>
        public static void ProcessDocument(string fileName, DocumentDataSource parameters)
        {
            // The file is rewritten in place, which replaces the template with the filled
            // document.
            using (var stream = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite))
            {
                DocumentRenderer.ProcessDocument(stream, parameters);
                stream.Close();
            }
        }
        /// <summary>
        /// Changes the XML document under processing for all content controls and gets a new XML document
        /// </summary>
        /// <param name="document"><see cref="XmlDocument"/> is a the main XML document under processing</param>
        /// <param name="parameters"><see cref="DocumentDataSource"/></param>
        /// <param name="context"><see cref="DocumentContext"/> holds all the parts of the package</param>
        /// <returns>An instance of modified <see cref="XmlDocument"/></returns>
        private static XmlDocument ModifyDocument(XmlDocument document, DocumentDataSource parameters, DocumentContext context)
        {
            // Only content controls without any attribute whose name contains ":Lock" are
            // selected. Locked controls keep their current dirty state.
            foreach (XmlNode node in document.SelectNodes("//w:sdt[not(@*[contains(name(), ':Lock')])]", CreateNamespaceManager(document)))
            {
                // An existing w:dirty attribute is left as it is, and a new one is added only when
                // it is missing.
                if (node.Attributes["w:dirty"] == null)
                {
                    node.Attributes.Append(document.CreateAttribute("w:dirty", Constant.WORD_NAMESPACE));
                    node.Attributes["w:dirty"].Value = "1";//Handles whether the content placed inside the content controls are dirty (we need to refresh them)
                }
            }
            // Removal of empty nodes is switched on in the shared context before processing, so it
            // applies to every later part as well.
            context.SetRemoveEmptyNodes(true);
            TemplateProcessor processor = new TemplateProcessor();
            processor.SetContext(context);
            // An empty default namespace is set for the processor before it walks the document.
            processor.SetDefaultNamespace(string.Empty);
            processor.SetEmbedImages(true);
            // Processing must finish before filtering, because the filter is applied to the
            // document after the processor has changed it.
            processor.ProcessNode(document);
            NodeFilter filter = new NodeFilter();
            filter.SetContext(context);
            filter.Apply(document, parameters);
            // The writer is flushed so that all buffered output is in the document before it is
            // returned and stored in the package.
            context.GetReportWriter().GetWriter().Flush();
            return (document);
        }
        /// <summary>
        /// Converts the stream into an byte[] array
        /// </summary>
        /// <param name="stream"><see cref="Stream"/></param>
        /// <returns>An instance of byte[]</returns>
        private static byte[] GetBytesFromStream(Stream stream)
        {
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            return (bytes);
        }
    }
}
