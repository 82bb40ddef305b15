/*
 * A Button that adds a single string dependency property, StepButtonIndex, so each step button can
 * carry an index that can be set or bound in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    public class HpStepButton : Button
    {

        public static DependencyProperty StepButtonIndexProperty =
            DependencyProperty.Register("StepButtonIndex", typeof(string), typeof(HpStepButton));

        public string StepButtonIndex
        {
            get { return (string)GetValue(StepButtonIndexProperty); }
            set { SetValue(StepButtonIndexProperty, value); }
        }
    }
}
