/*
 * Holds the package-level names the renderer uses to find the main document part, read w:val
 * attributes, and resolve the WordprocessingML, drawing and relationship namespaces under their
 * usual prefixes.
 */
namespace CaldeMex.Docx
{
    /// <summary>
    /// Part names, prefixes and namespaces of the WordprocessingML package.
    /// </summary>
    internal static class Constant
    {
        internal const string DOCUMENT_XML = "/word/document.xml";
        internal const string W_VALUE_ATTRIBUTE = "w:val";
        internal const string W_PREFIX = "w";
        internal const string WORD_NAMESPACE = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal const string DOCX_PREFIX = "wp";
        internal const string DOCX_NAMESPACE = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        internal const string R_PREFIX = "r";
        /// <summary>
        /// Relationship types are built by appending a suffix such as /header, /footer, /image or
        /// /hyperlink to this namespace.
        /// </summary>
        internal const string R_NAMESPACE = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    }
}
