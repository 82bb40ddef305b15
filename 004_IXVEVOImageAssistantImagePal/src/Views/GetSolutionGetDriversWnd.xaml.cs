/*
 * Binds the get-drivers dialog to its locator-provided view model and initializes it with the
 * given driver count; closing and silent mode come from GetSolutionBaseWnd.
 */
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    internal partial class GetSolutionGetDriversWnd : GetSolutionBaseWnd
    {
        public GetSolutionGetDriversViewModel ViewModel { get; }

        public GetSolutionGetDriversWnd(int dpbDriverCount)
            : base()
        {
            InitializeComponent();

            this.DataContext = ViewModel = Locator.GetSolutionGetDrivers;
            ViewModel.Initialize(dpbDriverCount);
        }

    }   // end class
}   // end namespace
