using System;

namespace LorleNia.Windows.Phone.League
{
    /// <summary>An error of the capture decoder, carrying a label.</summary>
    internal sealed class PhoneLcuDecodeException : Exception
    {
        /// <summary>
        /// The label becomes the exception message; no inner exception is kept.
        /// </summary>
        public PhoneLcuDecodeException(string label)
            : base(label)
        {
        }
    }
}
