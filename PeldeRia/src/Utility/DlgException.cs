/*
 * Exception types for dialog input errors, each able to carry the Control that caused it so the
 * handler can return focus there; OutOfRangeException also carries the violated range and whether
 * its ends are inclusive.
 */
using System;
using System.Windows.Forms;

namespace PeldeRia.Utility
{
    public class DlgException : ApplicationException
    {
        public Control objControl = null;
        public DlgException(string message)
            : base(message)
        {
        }
        /// <summary>
        /// This constructor leaves the message at the ApplicationException default.
        /// </summary>
        public DlgException(Control objControl)
        {
            this.objControl = objControl;
        }
        public DlgException(Control objControl, string message)
            : base(message)
        {
            this.objControl = objControl;
        }
    }
    public class InvalidNumberException : DlgException
    {
        public InvalidNumberException(Control objControl)
            : base(objControl)
        {
        }
    }
    public class OutOfRangeException : DlgException
    {
        /// <summary>
        /// DlgCheck fills these with Int32.MinValue or Int32.MaxValue for an open side, and
        /// ProcessDlgException reads them that way.
        /// </summary>
        public int RangeMin = 0;
        public int RangeMax = 0;
        public bool Inclusive = true;

        public OutOfRangeException(Control objControl, int nMin, int nMax, bool fInclusive)
            : base(objControl)
        {
            RangeMin = nMin;
            RangeMax = nMax;
            Inclusive = fInclusive;
        }
    }
}
