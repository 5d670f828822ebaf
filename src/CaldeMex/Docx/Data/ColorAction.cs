using System;

namespace CaldeMex.Docx.Data
{
    /// <summary>
    /// Changes you need to make and delete them before generating the document
    /// </summary>
    [Serializable]
    public enum ColorAction
    {
        /// <summary>
        /// Removes the specific text
        /// </summary>
        LeaveAndRemoveColor,
        /// <summary>
        /// Removes the colors
        /// </summary>
        Remove,
        /// <summary>
        /// <c>Default</c> value. This is used default unless assigned
        /// </summary>
        Leave
    }
}
