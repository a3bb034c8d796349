using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged = (_, _) => { };

        public string Id { get; set; }

        public string Name { get; set; }

        public Color CalendarColor { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value; OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
