using System.Windows.Controls;
using JALTANIX.Muskelkraftmessung.Sources.ViewModel;

namespace JALTANIX.Muskelkraftmessung.Sources.View
{
    public partial class SessionView : UserControl
    {
        public SessionView()
        {
            InitializeComponent();
        }

        private SessionViewModel ViewModel => DataContext as SessionViewModel;

        // A changed report option changes which buttons apply.
        private void Options_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModel?.UpdateButtonsStatesCommand.Execute(null);
        }

        // The mode and the fixed angle also move the motor to where the session starts.
        private void Position_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModel?.UpdateButtonsStatesCommand.Execute(null);
            ViewModel?.RepositionateCommand.Execute(null);
        }

        private void HistoricType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModel?.ReloadChartsCommand.Execute(null);
        }
    }
}
