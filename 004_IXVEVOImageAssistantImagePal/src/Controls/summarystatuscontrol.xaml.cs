/*
 * A control with a SummaryStatus dependency property of type CompareResultOverallType. Its XAML
 * uses this value to show a comparison result. Each new instance starts at NotCompared.
 */
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for SummaryStatusControl.xaml
    /// </summary>
    public partial class SummaryStatusControl : UserControl
    {
        /// <summary>
        /// The property is registered without metadata, so its default is the enum's default value
        /// until the constructor sets it.
        /// </summary>
        public static DependencyProperty SummaryStatusProperty = DependencyProperty.Register(
            "SummaryStatus", typeof(CompareResultOverallType), typeof(SummaryStatusControl));

        public CompareResultOverallType SummaryStatus
        {
            get
            {
                return (CompareResultOverallType)GetValue(SummaryStatusProperty);
            }
            set
            {
                SetValue(SummaryStatusProperty, value);
            }
        }

        public SummaryStatusControl()
        {
            // The status is set before InitializeComponent, so the content is built with
            // NotCompared already in place. It is stored as a local value, and a later binding or
            // SetValue replaces it.
            SummaryStatus = CompareResultOverallType.NotCompared;
            InitializeComponent();
        }
        private static void OnSummaryStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            switch ((CompareResultOverallType)e.NewValue)
            {
                case CompareResultOverallType.Good:
                    break;
                case CompareResultOverallType.Warning:
                    break;
            }
        }
    }


}
