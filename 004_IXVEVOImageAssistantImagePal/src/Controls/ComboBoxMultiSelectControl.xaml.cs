/*
 * A drop-down with checkable items. The same Item objects feed the combo box CB and the list LB,
 * and the text box TB shows the selected items joined together, or the Prompt when none are
 * selected. Selecting an exclusive item clears all others, and selecting a normal item clears
 * every exclusive one. SelectionsChanged is raised only for real UI clicks, not during a
 * suppressed reset and not in custom mode. Custom mode clears everything and shows the prompt
 * until the user selects an item again.
 */
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.ComponentModel;
using System;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for ComboBoxMultiSelectControl.xaml
    /// </summary>
    public partial class ComboBoxMultiSelectControl : UserControl
    {
        /// <summary>
        /// Set by PutInCustomMode and cleared when an item is selected. While it is true,
        /// SelectionsChanged is not raised.
        /// </summary>
        private bool _isInCustomMode = false;       // true if the CB is in 'custom' mode

        /// <summary>
        /// One shared instance with null Text. SetDisplayText treats it as a group break.
        /// </summary>
        public static readonly ItemSeparator Separator = new ItemSeparator { Text = null };

        #region Events

        //catch events from control
        public event RoutedEventHandler SelectionsChanged;

        #endregion

        #region Properties
        
        public static DependencyProperty PromptProperty = DependencyProperty.Register("Prompt", typeof(string), typeof(ComboBoxMultiSelectControl));

        public string Prompt
        {
            get { return (string)GetValue(PromptProperty); }
            set { SetValue(PromptProperty, value); }
        }

        public static DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable<Item>), 
            typeof(ComboBoxMultiSelectControl), new FrameworkPropertyMetadata(ItemsSourceChanged));
        /// <summary>
        /// Both inner controls get the same sequence, so a checked state set through one appears in
        /// the other.
        /// </summary>
        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComboBoxMultiSelectControl v = (ComboBoxMultiSelectControl)d;
            v.LB.ItemsSource = (IEnumerable<Item>)e.NewValue;
            v.CB.ItemsSource = (IEnumerable<Item>)e.NewValue;
        }

        public IEnumerable<Item> ItemsSource
        {
            get { return (IEnumerable<Item>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        #endregion


        public ComboBoxMultiSelectControl()
        {
            InitializeComponent();
        }


        /// <summary>
        /// ItemsSource must not be null here. The prompt is written directly and no event is
        /// raised.
        /// </summary>
        public void PutInCustomMode()
        {
            _isInCustomMode = true;

            foreach (Item objItem in ItemsSource)
            {
                objItem.IsSelected = false;
            }

            CB.SelectedItem = null;
            TB.Text = Prompt;
        }


        /// <summary>
        /// When keepUpdateSelection is true, routed events are suppressed for the next
        /// OnCheckBoxChecked call and the text refresh is skipped. The flag is only cleared when
        /// ItemsSource is not null.
        /// </summary>
        public void Reset(bool keepUpdateSelection = false)
        {
            if (ItemsSource != null)
            {
                if (keepUpdateSelection)
                {
                    _doRoutedEvent = false;
                }

                foreach (Item objItem in ItemsSource)
                {
                    objItem.IsSelected = false;
                }
                
            }

            // don't want to call this is keepUpdateSelection is true
            if (!keepUpdateSelection)
            {
                // Null arguments mean only the display text is refreshed. No event is raised and
                // no exclusivity rule is applied.
                OnCheckBoxChecked(null, null);
            }
            
            CB.SelectedItem = null;
        }


        /// <summary>
        /// Clears everything first, so at most one item ends up checked. An index at or beyond the
        /// item count leaves all items cleared. Exclusivity rules are not applied, and no event is
        /// raised.
        /// </summary>
        public void CheckItem(int index, bool check)
        {
            Reset();

            if (index < CB.Items.Count)
            {
                ((Item)CB.Items[index]).IsSelected = check;
                
                OnCheckBoxChecked(null, null); // force UI update
            }
        }


        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box never keeps a selected item; selection lives only in each Item's
            // IsSelected.
            CB.SelectedItem = null;
        }


        /// <summary>
        /// Selected items in the same group are joined with ", ". After an item with empty Text,
        /// the next selected item is joined with " &amp; ". Example: A and B selected, then the
        /// separator, then C selected gives "A, B &amp; C".
        /// </summary>
        public void SetDisplayText()
        {
            StringBuilder sb = new StringBuilder();

            if (ItemsSource != null)
            {
                int count = 0;
                foreach (Item item in ItemsSource)
                {
                    if (string.IsNullOrEmpty(item.Text))
                    {
                        count = 0;
                    }
                    else if (item.IsSelected)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(count == 0 ? " & " : ", ");
                        }
                        count++;
                        sb.AppendFormat(item.Text);
                    }
                }
            }

            TB.Text = (sb.Length > 0) ? sb.ToString().Trim() : Prompt;

        }


        /// <summary>
        /// Turned off by Reset when keepUpdateSelection is true, and restored after the next
        /// OnCheckBoxChecked call.
        /// </summary>
        private bool _doRoutedEvent = true;      // only do this if we're not in the middle of setting all of the items unselected
        private void OnCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            // The sender is null when called from code. In that case only the event check and the
            // text refresh run.
            FrameworkElement elem = (FrameworkElement)sender;

            if (elem != null)
            {
                Item objItem = (Item)elem.DataContext;
                // A click on the CheckBox toggles its bound state itself. A click on the item text
                // has to toggle IsSelected here.
                if (!(elem is CheckBox))    // only if it was the text, update the state
                {
                    objItem.IsSelected = !objItem.IsSelected;
                }

                if (objItem.IsSelected)
                {
                    _isInCustomMode = false;

                    // make sure any 'exclusive' items are deselected
                    if (objItem.IsExclusive == true)
                    {
                        foreach(Item objItem2 in ItemsSource)
                        {
                            if (objItem2 != objItem)
                                objItem2.IsSelected = false;
                        }
                    }
                    else
                    {
                        foreach (Item objItem2 in ItemsSource)
                        {
                            if (objItem2.IsExclusive == true)
                                objItem2.IsSelected = false;
                        }
                    }
                }
            }

            if (e != null)
            {
                // Requires a real event argument, so calls from code never raise
                // SelectionsChanged.
                if (_doRoutedEvent == true && _isInCustomMode == false)
                {
                    SelectionsChanged?.Invoke(this, new RoutedEventArgs());
                }
            }

            _doRoutedEvent = true;      // always put this back

            SetDisplayText();
        }


        /// <summary>
        /// IsSelected notifies on every set, even when the value is unchanged. The other properties
        /// do not notify, so changing them after binding does not update the UI.
        /// </summary>
        public class Item : INotifyPropertyChanged
        {
            private bool _isSelected;

            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }

            public bool IsExclusive { get; set; }

            public string Text { get; set; }

            public string Image { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }
        }


        /// <summary>
        /// Subtype used for Separator. Its null Text is what makes SetDisplayText restart its
        /// count.
        /// </summary>
        public class ItemSeparator : Item
        {
        }

    }
}
