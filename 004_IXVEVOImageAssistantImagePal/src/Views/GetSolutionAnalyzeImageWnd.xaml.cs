/*
 * Code-behind for a window whose DataContext and ViewModel property hold the same view model,
 * taken from GetSolutionBaseWnd.Locator and then initialized with the constructor arguments.
 */
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    /// <summary>
    /// Interaction logic for GetSolutionAnalyzeImageWnd.xaml
    /// </summary>
    internal partial class GetSolutionAnalyzeImageWnd
    {
        public GetSolutionAnalyzeImageViewModel ViewModel { get; }

        public GetSolutionAnalyzeImageWnd(string downloadPath, bool allowInstall, PasswordBIOSAdmin.Usage biosAdminPasswordUsage)
        {
            InitializeComponent();
            // The cast applies to the result of the assignment, so DataContext and ViewModel refer
            // to one object. Because this runs after InitializeComponent, it replaces any
            // DataContext the XAML set.
            ViewModel = (GetSolutionAnalyzeImageViewModel)(this.DataContext = GetSolutionBaseWnd.Locator.GetSolutionAnalyzeImage);
            // Initialize takes the arguments in a different order from the constructor:
            // downloadPath comes last here.
            this.ViewModel.Initialize(allowInstall, biosAdminPasswordUsage, downloadPath);
        }
    }
}
