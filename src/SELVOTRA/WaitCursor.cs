using System;
using System.Windows.Forms;

namespace SELVOTRA
{
    /// <summary>
    /// To wrap some operations that require long waitting like processing data at lower tiers
    ///  Just wrap the operation in a "using" statement
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        private Control control;
        private Cursor cursor;

        /// <summary>
        /// The constructor will change the cursor at beginning
        /// </summary>
        /// <param name="control"></param>
        public WaitCursor(Control control)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control", "Bad control");
            }


            this.control = control;

            // Saves the current cursor so Dispose can put it back; nested instances on one control
            // restore correctly only when disposed in reverse order.
            cursor = this.control.Cursor;
            this.control.Cursor = Cursors.WaitCursor;
        }

        /// <summary>
        /// Dispose will restore the cursor at the end
        /// </summary>
        public void Dispose()
        {
            control.Cursor = cursor;
        }
    }
}
