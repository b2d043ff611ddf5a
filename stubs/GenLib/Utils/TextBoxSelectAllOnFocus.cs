// Stand-in for the maker's GenLib library (GenLib.Utils): written from its callers in src/.
using System;
using System.Windows.Forms;

namespace GenLib.Utils
{
    /// <summary>
    /// Makes a text box select all its text when it gets the focus, also when the focus
    /// comes from a mouse click (which would otherwise put the caret and drop the selection).
    /// </summary>
    public class TextBoxSelectAllOnFocus
    {
        private readonly TextBox m_textBox;
        private bool m_selectOnMouseUp;

        public TextBoxSelectAllOnFocus(TextBox textBox)
        {
            if (textBox == null)
                throw new ArgumentNullException("textBox");

            m_textBox = textBox;
            m_textBox.Enter += OnFocus;
            m_textBox.GotFocus += OnFocus;
            m_textBox.MouseUp += OnMouseUp;
            m_textBox.Leave += OnLeave;
            m_textBox.Disposed += OnDisposed;
        }

        #region Handlers

        private void OnFocus(object sender, EventArgs e)
        {
            m_textBox.SelectAll();
            // The mouse button that gave the focus is still down: select again when it comes up.
            m_selectOnMouseUp = Control.MouseButtons != MouseButtons.None;
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (!m_selectOnMouseUp)
                return;

            m_selectOnMouseUp = false;
            if (m_textBox.SelectionLength == 0)
                m_textBox.SelectAll();
        }

        private void OnLeave(object sender, EventArgs e)
        {
            m_selectOnMouseUp = false;
        }

        private void OnDisposed(object sender, EventArgs e)
        {
            m_textBox.Enter -= OnFocus;
            m_textBox.GotFocus -= OnFocus;
            m_textBox.MouseUp -= OnMouseUp;
            m_textBox.Leave -= OnLeave;
            m_textBox.Disposed -= OnDisposed;
        }

        #endregion
    }
}
