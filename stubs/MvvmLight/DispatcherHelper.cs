// Stands in for GalaSoft.MvvmLight.Threading.DispatcherHelper (MvvmLight 5.x).
using System;
using System.Windows.Threading;

namespace GalaSoft.MvvmLight.Threading
{
    /// <summary>
    /// Only UIDispatcher and Initialize are here; MvvmLight's DispatcherHelper also has
    /// CheckBeginInvokeOnUI, RunAsync and Reset.
    /// </summary>
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; private set; }

        public static void Initialize()
        {
            if (UIDispatcher != null && UIDispatcher.Thread.IsAlive)
            {
                return;
            }
            UIDispatcher = Dispatcher.CurrentDispatcher;
        }
    }
}
