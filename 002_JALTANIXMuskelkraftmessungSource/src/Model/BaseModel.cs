/*
 * Lets model classes notify bindings that a property changed, by name. With no subscriber, nothing
 * is raised.
 */
using System.ComponentModel;

namespace JALTANIX.Muskelkraftmessung.Sources.Model
{
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
