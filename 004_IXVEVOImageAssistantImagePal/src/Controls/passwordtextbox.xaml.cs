/*
 * A user control that pairs a masked PasswordBox with a plain TextBox. The mouse-down handler
 * copies the password into the TextBox and shows it. Mouse-up or mouse-leave hides the TextBox
 * again, clears it and returns focus to the masked box. Changes are raised through
 * OnPasswordChanged, and SecurePassword reads only from the masked box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Security;
using System.Windows.Input;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    public partial class PasswordTextBox : UserControl
    {
        public int MaxLength { get; set; }
        public event EventHandler OnPasswordChanged;

        public PasswordTextBox()
        {
            InitializeComponent();
        }

        private void ShowPassword()
        {
            tbPasswordVisible.Visibility = Visibility.Visible;
            tbPassword.Visibility = Visibility.Hidden;
            tbPasswordVisible.Text = tbPassword.Password;
        }

        private void HidePassword()
        {
            tbPasswordVisible.Visibility = Visibility.Hidden;
            tbPassword.Visibility = Visibility.Visible;
            // Clearing the copy means the plain text is left in the TextBox only while it is
            // shown.
            tbPasswordVisible.Clear();
            tbPassword.Focus();
        }

        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            OnPasswordChanged?.Invoke(sender, e);
        }

        private void OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowPassword();
        }

        private void OnPreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            HidePassword();
        }

        private void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hiding on leave as well keeps the password from staying visible when the button is
            // released outside the control.
            HidePassword();
        }

        public SecureString SecurePassword
        {
            get { return tbPassword.SecurePassword; }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // MaxLength reaches the PasswordBox only here, so a value set after Loaded has no
            // effect until the control loads again.
            tbPassword.MaxLength = MaxLength;
        }
    }
}
