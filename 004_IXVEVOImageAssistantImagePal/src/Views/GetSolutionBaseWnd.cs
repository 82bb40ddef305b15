/*
 * Base window for the get-solution dialogs. It closes itself when a GetSolutionBaseViewModel sends
 * the close-notification token, unregisters and drops its DataContext once closed, and in silent
 * mode runs the view model's OK command instead of showing.
 */
using System;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    internal class GetSolutionBaseWnd : Window
    {
        protected static ViewModelLocator Locator = ViewModelLocator.Locator;

        public GetSolutionBaseWnd()
            :base()
        {
            Messenger.Default.Register<GetSolutionBaseViewModel>(this, GetSolutionBaseViewModel.CloseWindowNotificationToken,
                (vm) =>
                {
                    this.Close();
                });

            this.Closed += OnClosed;
        }

        private void OnClosed(object sender, EventArgs e)
        {
            Messenger.Default.Unregister<GetSolutionBaseViewModel>(this, GetSolutionBaseViewModel.CloseWindowNotificationToken);
            this.DataContext = null;
        }
        
        /// <summary>
        /// This hides ShowDialog rather than overriding it, so it runs only when called through a
        /// GetSolutionBaseWnd or derived reference. Silent mode needs DataContext already set to a
        /// GetSolutionBaseViewModel; otherwise the dialog is shown normally.
        /// </summary>
        new public bool? ShowDialog()   //shadow the base function to support Silent Mode
        {
            if (Properties.Settings.Default.Silent && this.DataContext != null)
            {
                var vm = this.DataContext as GetSolutionBaseViewModel;
                if (vm != null)
                {
                    vm.OkCommand.Execute(null);
                    return true;
                }
            }
            return base.ShowDialog();
        }
    }   // end class
}   // end namespace
