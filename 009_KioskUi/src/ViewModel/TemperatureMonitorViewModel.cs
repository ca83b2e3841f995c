using GalaSoft.MvvmLight;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Settings for the temperature monitor. Each setter raises a change notification only when the
    /// value actually differs, so bindings do not refresh on assignments that change nothing.
    /// </summary>
    public class TemperatureMonitorViewModel : ObservableObject
    {
        private string areas;
        private string id;
        private decimal max;
        private int offset;
        private int shutdown;

        public string Areas
        {
            get { return areas; }
            set
            {
                if (value != areas)
                {
                    areas = value;
                    RaisePropertyChanged("Areas");
                }
            }
        }

        public string Id
        {
            get { return id; }
            set
            {
                if (value != id)
                {
                    id = value;
                    RaisePropertyChanged("Id");
                }
            }
        }

        public decimal Max
        {
            get { return max; }
            set
            {
                if (value != max)
                {
                    max = value;
                    RaisePropertyChanged("Max");
                }
            }
        }

        public int Offset
        {
            get { return offset; }
            set
            {
                if (value != offset)
                {
                    offset = value;
                    RaisePropertyChanged("Offset");
                }
            }
        }

        public int Shutdown
        {
            get { return shutdown; }
            set
            {
                if (value != shutdown)
                {
                    shutdown = value;
                    RaisePropertyChanged("Shutdown");
                }
            }
        }

    }
}
