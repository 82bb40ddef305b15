/*
 * Attached properties that bind a named event of an element to an ICommand. Setting Event looks up
 * that event by reflection on the element's runtime type and adds one shared static handler. When
 * the event fires, the handler reads Command and CommandParameter from the sender, so all three
 * properties are set on the same element.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Joins an event of an element to a view model command in XAML:
    /// local:EventCommand.Event="SelectionChanged" local:EventCommand.Command="{Binding ...}"
    /// [local:EventCommand.CommandParameter="..."]. Without a parameter the command receives the event arguments.
    /// </summary>
    public static class EventCommand
    {
        public static readonly DependencyProperty EventProperty =
            DependencyProperty.RegisterAttached("Event", typeof(string), typeof(EventCommand), new PropertyMetadata(null, OnEventChanged));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(EventCommand), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.RegisterAttached("CommandParameter", typeof(object), typeof(EventCommand), new PropertyMetadata(null));

        /// <summary>
        /// Found once by reflection; because it is static, CreateDelegate needs no target, and its
        /// object and EventArgs parameters let it bind to event handler types whose argument types
        /// derive from EventArgs.
        /// </summary>
        private static readonly MethodInfo HandlerMethod =
            typeof(EventCommand).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Static);

        public static string GetEvent(DependencyObject d) { return (string)d.GetValue(EventProperty); }
        public static void SetEvent(DependencyObject d, string value) { d.SetValue(EventProperty, value); }
        public static ICommand GetCommand(DependencyObject d) { return (ICommand)d.GetValue(CommandProperty); }
        public static void SetCommand(DependencyObject d, ICommand value) { d.SetValue(CommandProperty, value); }
        public static object GetCommandParameter(DependencyObject d) { return d.GetValue(CommandParameterProperty); }
        public static void SetCommandParameter(DependencyObject d, object value) { d.SetValue(CommandParameterProperty, value); }

        private static void OnEventChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string name = e.NewValue as string;
            // The name is matched against the public events of the element's own type; an empty or
            // unknown name attaches nothing.
            EventInfo eventInfo = string.IsNullOrEmpty(name) ? null : d.GetType().GetEvent(name);
            if (eventInfo == null)
            {
                return;
            }
            // The handler goes on the element itself, so sender is the element; an event whose
            // handler signature cannot bind makes CreateDelegate throw ArgumentException.
            eventInfo.AddEventHandler(d, Delegate.CreateDelegate(eventInfo.EventHandlerType, HandlerMethod));
        }

        private static void OnEvent(object sender, EventArgs e)
        {
            DependencyObject d = sender as DependencyObject;
            ICommand command = d == null ? null : GetCommand(d);
            if (command == null)
            {
                return;
            }
            // ReadLocalValue tells an unset parameter from one set to null: unset passes the event
            // arguments, while an explicit null passes null.
            object parameter = d.ReadLocalValue(CommandParameterProperty) == DependencyProperty.UnsetValue ? e : GetCommandParameter(d);
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
