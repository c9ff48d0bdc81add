/*
 * A RichTextBox that zooms by changing every block's font size by one unit, using Ctrl with the
 * plus or minus keys or Ctrl with the mouse wheel. FontChanging is true only while a zoom loop
 * runs.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace System.Windows.Controls
{
    class ZoomRichTextBox : RichTextBox
    {
        public bool FontChanging { get; private set; }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            switch(e.Key)
            {
                case Key.Add:
                case Key.OemPlus:
                    // Equality, not a flag test, so Ctrl+Shift+plus or Ctrl+Alt+plus does not
                    // zoom. The key is handled, so the box's own Ctrl+plus subscript does not run.
                    if(e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                    {
                        ZoomIn();
                        e.Handled = true;
                    }
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                    {
                        ZoomOut();
                    }
                    break;
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            // Keyboard.Modifiers is read here because wheel events carry no modifier state. A
            // positive delta zooms in, a negative one zooms out, and zero does nothing.
            if(Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Delta > 0)
                {
                    ZoomIn();
                }
                else if (e.Delta < 0)
                {
                    ZoomOut();
                }
            }
        }

        public void ZoomIn()
        {
            FontChanging = true;
            foreach (var b in Document.Blocks)
            {
                try
                {
                    // A size outside the allowed range throws ArgumentException, which is ignored,
                    // so that block keeps its size while the other blocks still change.
                    b.FontSize++;
                }
                catch (ArgumentException) { }
            }
            FontChanging = false;
        }
        public void ZoomOut()
        {
            FontChanging = true;
            foreach (var b in Document.Blocks)
            {
                try
                {
                    // A size that would reach zero is rejected in the same way, leaving that block
                    // unchanged.
                    b.FontSize--;
                }
                catch (ArgumentException) { }
            }
            FontChanging = false;
        }
    }
}
