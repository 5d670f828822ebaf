using System;

namespace CaldeMex.Docx.Data
{
    /// <summary>
    /// Method used to display colors stored in TableDetails
    /// </summary>
    [Serializable]
    public enum TableDetailsMethod
    {
        /// <summary>
        /// Groups rows with the color specified in Table Details with header color groups.
        /// </summary>
        GroupRows,
        /// <summary>
        /// Alternate rows within header color
        /// </summary>
        AlternateRows
    }
}
