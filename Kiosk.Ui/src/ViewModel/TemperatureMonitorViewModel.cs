/*
 * Wraps one temperature monitor entry from the configuration for binding. The constructor copies
 * its five values into local fields once. Each setter then updates both the local field and the
 * wrapped entry, so later changes made directly to the entry do not show here.
 */
using GalaSoft.MvvmLight;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Settings for the temperature monitor. Each setter raises a change notification only when the
    /// value actually differs, so bindings do not refresh on assignments that change nothing, and
    /// writes the value through to the configuration's monitor it wraps.
    /// </summary>
    public class TemperatureMonitorViewModel : ObservableObject
    {
        /// <summary>
        /// This is the configuration entry that every setter writes through to. It is never
        /// replaced after construction.
        /// </summary>
        private readonly Kiosk.Configuration.temperatureMonitorType monitor;
        private string areas;
        private string id;
        private decimal max;
        private int offset;
        private int shutdown;

        public TemperatureMonitorViewModel(Kiosk.Configuration.temperatureMonitorType monitor)
        {
            this.monitor = monitor;
            areas = monitor.Areas;
            id = monitor.Id;
            max = monitor.Max;
            offset = (int)monitor.Offset;
            shutdown = monitor.Shutdown;
        }

        public string Areas
        {
            get { return areas; }
            set
            {
                // String != compares contents, so assigning an equal string raises nothing. Null
                // and empty count as different values.
                if (value != areas)
                {
                    areas = value;
                    monitor.Areas = value;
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
                    monitor.Id = value;
                    RaisePropertyChanged("Id");
                }
            }
        }

        public decimal Max
        {
            get { return max; }
            set
            {
                // Decimal comparison is by value, so changing 1.0 to 1.00 counts as equal and
                // neither updates the entry nor raises a change.
                if (value != max)
                {
                    max = value;
                    monitor.Max = value;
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
                    monitor.Offset = value;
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
                    // Only the low 8 bits reach the entry: in an unchecked context 300 is stored
                    // as 44 and -1 as 255, while the local field keeps the int as given.
                    monitor.Shutdown = (byte)value;
                    RaisePropertyChanged("Shutdown");
                }
            }
        }

    }
}
