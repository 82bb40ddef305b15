/*
 * Code-behind that ties the driver-pack tab to the shared get-drivers view model. On load, the OS
 * combo box takes the index saved in that view model. Each OS selection change saves the OS and
 * its index, then sends an OSFilterSelectionMessage aimed at that view model. Picking a product
 * stores a clone of it together with the current OS index.
 */
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.Models;
using System.Windows.Automation.Peers;
using GalaSoft.MvvmLight.Ioc;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for TabCreateDriverPack.xaml
    /// </summary>
    public partial class TabCreateDriverPack
    {
        /// <summary>
        /// The static field reads the locator once and is shared by every instance of this tab.
        /// </summary>
        private static ViewModelLocator viewModelLocator = ViewModelLocator.Locator;

        public TabCreateDriverPack()
        {
            InitializeComponent() ;
            // Loaded can fire each time the tab is loaded again, so the saved OS index is restored
            // every time, not just once.
            this.Loaded += TabCreateDriverPack_Loaded;
        }

        private void TabCreateDriverPack_Loaded(object sender, RoutedEventArgs e)
        {
            cbSelectComponents.SelectedIndex = viewModelLocator.WfGetDriversViewModel.SelectedOSIndex;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OSFilterSelectionMessage msg = new OSFilterSelectionMessage();

            // A message is sent only when the event source is a ComboBox.
            if (e.Source is ComboBox cb)
            {
                // A change before load, or a selected item that is not OSInfo, sends a message
                // with a null OS and index -1. The saved selection in the view model is left as it
                // was.
                if (cb.SelectedItem is OSInfo selectedOS && cb.IsLoaded)
                {
                    msg.SelectedOS = selectedOS;
                    msg.SelectedIndex = cb.SelectedIndex;

                    // Save the selection
                    viewModelLocator.WfGetDriversViewModel.SelectedOS = selectedOS;
                    viewModelLocator.WfGetDriversViewModel.SelectedOSIndex = cb.SelectedIndex;
                }
                else
                {
                    msg.SelectedOS = null;
                    msg.SelectedIndex = -1;
                }
                
                msg.Target = viewModelLocator.WfGetDriversViewModel;
                // Every message sent from here has ShowDPBCompliantPlatforms set to false.
                msg.ShowDPBCompliantPlatforms = false;
                Messenger.Default.Send(msg);
            }
        }


        private void SupportedProductsSearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only added items are handled, so a deselection that adds nothing keeps the saved
            // product.
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                if (sender is ListView lv && lv.IsLoaded)
                {
                    if (e.AddedItems[0] is ProductInfo product)
                    {
                        // The clone is stored together with the combo box's current index, so the
                        // product and the OS index are saved as a pair.
                        viewModelLocator.WfGetDriversViewModel.SelectedProduct = product.Clone();
                        viewModelLocator.WfGetDriversViewModel.SelectedOSIndex = this.cbSelectComponents.SelectedIndex;
                    }
                }
            }
        }

    }
}
