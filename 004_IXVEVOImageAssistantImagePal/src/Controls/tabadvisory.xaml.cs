/*
 * Category expanders show or hide rows in the advisory data grid. Each expander's Tag holds a
 * category string. Collapsing or expanding sets every generated row whose AdvisoryData type equals
 * that string to Collapsed or Visible.
 */
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using static IXVEVO.ImageAssistant.ImagePal.Common.TR.TRAdvisory;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Automation.Peers;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    ///     Interaction logic for TabAdvisory.xaml
    /// </summary>
    public partial class TabAdvisory
    {
        public TabAdvisory()
        {
            InitializeComponent();
        }

        protected void Expander_CategoryCollapsed(object sender, RoutedEventArgs e)
        {
            this.SetCategoryVisibility(sender, e, Visibility.Collapsed);
        }

        protected void Expander_CategoryExpanded(object sender, RoutedEventArgs e)
        {
            this.SetCategoryVisibility(sender, e, Visibility.Visible);
        }

        private void SetCategoryVisibility(object sender, RoutedEventArgs e, Visibility desiredVisibility)
        {
            // update visibility of all rows in category
            if (((Expander)sender)?.Tag == null)
            {
                // An expander with no Tag changes nothing.
                return;
            }

            string category = ((Expander)sender).Tag.ToString();
            for (int i = 0; i < this.dataGrid.Items.Count; ++i)
            {
                // ContainerFromIndex returns null for rows with no generated container, such as
                // virtualized rows off-screen. Those rows are skipped and keep their earlier
                // visibility.
                DataGridRow dataGridRow = (DataGridRow)this.dataGrid.ItemContainerGenerator.ContainerFromIndex(i);
                if (dataGridRow != null)
                {
                    AdvisoryData rowData = this.dataGrid.Items[i] as AdvisoryData;
                    // The match is exact string equality between type and the Tag text. Rows of
                    // other categories, and items that are not AdvisoryData, are left unchanged.
                    if (rowData != null && rowData.type == category)
                    {
                        dataGridRow.Visibility = desiredVisibility;
                    }
                }
            }
        }
    }
}
