/*
 * Code-behind that only loads the home view's XAML layout.
 */
using System.Windows.Controls;

namespace JALTANIX.Muskelkraftmessung.Sources.View
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
