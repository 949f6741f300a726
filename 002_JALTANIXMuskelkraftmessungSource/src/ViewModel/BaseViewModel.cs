using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using JALTANIX.Muskelkraftmessung.Sources.Events;

namespace JALTANIX.Muskelkraftmessung.Sources.ViewModel
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Asks the view side to show a message box; the handler calls Show on the arguments.
        /// </summary>
        public event EventHandler<MvvmMessageBoxEventArgs> MessageBoxRequest;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The answer is handed to resultAction once the user closes the box.
        /// </summary>
        protected void MessageBox_Show(Action<MessageBoxResult> resultAction, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None)
        {
            MessageBoxRequest?.Invoke(this, new MvvmMessageBoxEventArgs(resultAction, messageBoxText, caption, button, icon, defaultResult, options));
        }
    }
}
