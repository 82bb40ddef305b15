using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Text box for the search filter of the SoftPaq lists. It raises Search a moment after the text stops
    /// changing, at once on Enter, and Escape clears it.
    /// </summary>
    public class SearchTextBox : TextBox
    {
        public static readonly RoutedEvent SearchEvent =
            EventManager.RegisterRoutedEvent("Search", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchTextBox));

        private readonly DispatcherTimer _delay;

        public SearchTextBox()
        {
            _delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _delay.Tick += (s, e) =>
            {
                _delay.Stop();
                RaiseSearchEvent();
            };
        }

        /// <summary>
        /// Raised when the search text is to be applied
        /// </summary>
        public event RoutedEventHandler Search
        {
            add { AddHandler(SearchEvent, value); }
            remove { RemoveHandler(SearchEvent, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            _delay.Stop();
            _delay.Start();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                _delay.Stop();
                RaiseSearchEvent();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Text = string.Empty;
                e.Handled = true;
            }
            else
            {
                base.OnKeyDown(e);
            }
        }

        private void RaiseSearchEvent()
        {
            RaiseEvent(new RoutedEventArgs(SearchEvent, this));
        }
    }
}
