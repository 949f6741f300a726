/*
 * Code-behind that only loads the main window's XAML layout.
 */
using System.Windows;

namespace JALTANIX.Muskelkraftmessung.Sources.View
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
