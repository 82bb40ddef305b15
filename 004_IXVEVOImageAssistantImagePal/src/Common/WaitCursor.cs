/*
 * Sets the WPF override cursor to the wait cursor for the life of the object and restores the
 * earlier override on Dispose.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Shows the wait cursor until disposed: using (new WaitCursor()) { ... }
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private readonly Cursor _previousCursor;
        private readonly bool _set;
        private bool _disposed;

        public WaitCursor()
        {
            // The cursor is touched only on the UI thread of a running Application; elsewhere _set
            // stays false and Dispose restores nothing.
            if (Application.Current != null && Application.Current.Dispatcher.CheckAccess())
            {
                // Keeping the earlier override lets nested WaitCursors, disposed in reverse order,
                // each restore the one before.
                _previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                _set = true;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_set && Application.Current != null && Application.Current.Dispatcher.CheckAccess())
            {
                Mouse.OverrideCursor = _previousCursor;
            }
        }
    }
}
