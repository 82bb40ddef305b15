/*
 * Binds the download-softpaqs get-solution dialog to its shared view model from the locator and
 * initializes that view model with the download path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    internal partial class GetSolutionDownloadSoftpaqsWnd : GetSolutionBaseWnd
    {
        public GetSolutionDownloadSoftpaqsViewModel ViewModel { get; }

        public GetSolutionDownloadSoftpaqsWnd(string downloadPath)
            : base()
        {
            InitializeComponent();

            // Set before ShowDialog so that the base class's silent mode can find the view model.
            this.DataContext = ViewModel = Locator.GetSolutionDownloadSoftpaqs;
            ViewModel.Initialize(downloadPath);
        }
    }   // end class
}   // end namespace
