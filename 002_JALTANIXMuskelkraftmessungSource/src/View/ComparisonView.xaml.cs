/*
 * A changed bottom type selection reloads the charts through the view model's command. Nothing
 * happens if the DataContext is not a ComparisonViewModel.
 */
using System.Windows.Controls;
using JALTANIX.Muskelkraftmessung.Sources.ViewModel;

namespace JALTANIX.Muskelkraftmessung.Sources.View
{
    public partial class ComparisonView : UserControl
    {
        public ComparisonView()
        {
            InitializeComponent();
        }

        private void BottomType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as ComparisonViewModel)?.ReloadChartsCommand.Execute(null);
        }
    }
}
