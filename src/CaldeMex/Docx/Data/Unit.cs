namespace CaldeMex.Docx.Data
{
    /// <summary>
    /// Unit measurements supported by word
    /// </summary>
    public enum Unit
    {
        /// <summary>
        /// CM
        /// </summary>
        Cm,
        /// <summary>
        /// EMU
        /// </summary>
        Emu,
        /// <summary>
        /// Inch
        /// </summary>
        Inch
    }
}
