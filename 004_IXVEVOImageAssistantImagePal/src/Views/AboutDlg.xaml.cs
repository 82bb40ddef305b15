using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Resources;


namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    public partial class AboutDlg : Window
    {
        public AboutDlg()
        {
            InitializeComponent();

            // Title
            Title = String.Format(Strings.ABOUT_TITLE_FMT, Strings.APP_TITLE);

            // Version
            Version assemblyInfo = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            tbVersion.Text = String.Format(Strings.ABOUT_VERSION_FMT, assemblyInfo.Major.ToString(), assemblyInfo.Minor.ToString(), assemblyInfo.Build.ToString());

            // Copyright
            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The assembly must declare an AssemblyCopyrightAttribute, because element 0 of the
            // attribute array is read directly.
            AssemblyCopyrightAttribute copyrightAttribute = (AssemblyCopyrightAttribute)assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false)[0];
            tbCopyright.Text = copyrightAttribute.Copyright.ToString();
        }

        // OK Button
        private void OnOK(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }   // end class
}   // end namespace
