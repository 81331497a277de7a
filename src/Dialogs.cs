using System;
using System.Windows;
using Forms = System.Windows.Forms;

namespace DrasaTra
{
    internal static class Dialog
    {
        /// <summary>A modal warning with an OK button, owned by <paramref name="owner"/> when there is one.</summary>
        public static void Error(Window owner, string title, string text)
        {
            if (owner != null)
                MessageBox.Show(owner, text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    internal static class FolderPicker
    {
        /// <summary>The Windows folder picker, opening at <paramref name="startFolder"/>; null when cancelled.</summary>
        public static string Pick(IntPtr ownerHandle, string title, string startFolder)
        {
            using (var dialog = new Forms.FolderBrowserDialog
            {
                Description = title,
                SelectedPath = startFolder,
                ShowNewFolderButton = true
            })
            {
                return dialog.ShowDialog(new Owner(ownerHandle)) == Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        // WinForms dialogs take their owner as an IWin32Window; a WPF window only has a handle.
        private sealed class Owner : Forms.IWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }
}
