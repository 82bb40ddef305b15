/*
 * A TabItem with a close icon. When the template is applied it looks up the PART_CloseIconBorder
 * element and hooks its left mouse click. A click collapses the tab and raises the bubbling
 * OnCloseTab routed event, so an ancestor can react, for example by selecting another tab. It also
 * defines an attached boolean CollapseOnClose property with static get and set accessors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    public class CloseableTabItem : TabItem
    {
        #region Fields

        /// <summary>
        /// Registered without metadata, so an unset element reads the bool default, false.
        /// </summary>
        public static DependencyProperty CollapseOnCloseProperty = DependencyProperty.RegisterAttached(
               "CollapseOnClose", typeof(bool), typeof(CloseableTabItem));

        #endregion //Fields

        #region Routed Event Implementation

        // Create a custom routed event by first registering a RoutedEventID
        // This event uses the Bubbling routing strategy
        public static readonly RoutedEvent CloseEvent = EventManager.RegisterRoutedEvent(
               "OnCloseTab", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CloseableTabItem));

        // Provide CLR accessors for assigning an event handler
        public event RoutedEventHandler OnCloseTab
        {
            // The CLR event is a wrapper over the routed event, so handlers can also be attached
            // in XAML on ancestors.
            add { AddHandler(CloseEvent, value); }
            remove { RemoveHandler(CloseEvent, value); }
        }

        #endregion

        public static void SetCollapseOnClose(UIElement element, bool value)
        {
            element.SetValue(CollapseOnCloseProperty, value);
        }
        public static bool GetCollapseOnClose(UIElement element)
        {
            return (bool)element.GetValue(CollapseOnCloseProperty);
        }

        private void OnCloseTabItem(object sender, MouseButtonEventArgs e)
        {
            // The tab is collapsed rather than removed from the TabControl's items, so it can be
            // made visible again.
            Visibility = Visibility.Collapsed;
            // Raised after collapsing, so handlers already see the tab as hidden when they run.
            RoutedEventArgs newEventArgs = new RoutedEventArgs(CloseableTabItem.CloseEvent);
            RaiseEvent(newEventArgs);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no Border with this name, the tab simply has no working close
            // button.
            Border closeIconBorder = GetTemplateChild("PART_CloseIconBorder") as Border;
            if (closeIconBorder != null)
                closeIconBorder.MouseLeftButtonDown += new MouseButtonEventHandler(OnCloseTabItem);
        }
    }
}
