/*
 * Code-behind that only loads the patient view's XAML layout.
 */
using System.Windows.Controls;

namespace JALTANIX.Muskelkraftmessung.Sources.View
{
    public partial class PatientView : UserControl
    {
        public PatientView()
        {
            InitializeComponent();
        }
    }
}
