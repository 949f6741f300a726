/*
 * Carries every argument of a WPF message box from a view model to whatever handles
 * BaseViewModel's request event, so the view model never opens a window itself. The handler calls
 * Show, which opens the box and passes the button the user chose to the stored callback.
 */
using System;
using System.Windows;

namespace JALTANIX.Muskelkraftmessung.Sources.Events
{
    public class MvvmMessageBoxEventArgs : EventArgs
    {
        private readonly Action<MessageBoxResult> _resultAction;
        private readonly string _messageBoxText;
        private readonly string _caption;
        private readonly MessageBoxButton _button;
        private readonly MessageBoxImage _icon;
        private readonly MessageBoxResult _defaultResult;
        private readonly MessageBoxOptions _options;

        public MvvmMessageBoxEventArgs(Action<MessageBoxResult> resultAction, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            _resultAction = resultAction;
            _messageBoxText = messageBoxText;
            _caption = caption;
            _button = button;
            _icon = icon;
            _defaultResult = defaultResult;
            _options = options;
        }

        /// <summary>
        /// Opens the message box and hands the answer to the callback, where there is one.
        /// </summary>
        public void Show()
        {
            MessageBoxResult result = MessageBox.Show(_messageBoxText, _caption, _button, _icon, _defaultResult, _options);
            // A null callback is allowed: the box still opens and its answer is dropped.
            _resultAction?.Invoke(result);
        }
    }
}
