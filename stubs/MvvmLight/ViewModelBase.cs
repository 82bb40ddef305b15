// Stands in for GalaSoft.MvvmLight.ViewModelBase (MvvmLight 5.x).
using System.ComponentModel;
using System.Windows;

namespace GalaSoft.MvvmLight
{
    /// <summary>
    /// MvvmLight's ViewModelBase also carries MessengerInstance, Cleanup and a broadcasting
    /// RaisePropertyChanged, which this one lacks.
    /// </summary>
    public abstract class ViewModelBase : ObservableObject
    {
        private static bool? _isInDesignMode;

        public bool IsInDesignMode => IsInDesignModeStatic;

        public static bool IsInDesignModeStatic
        {
            get
            {
                if (!_isInDesignMode.HasValue)
                {
                    _isInDesignMode = (bool)DependencyPropertyDescriptor
                        .FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement))
                        .Metadata.DefaultValue;
                }
                return _isInDesignMode.Value;
            }
        }
    }
}
