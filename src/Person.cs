/*
 * Each property keeps its value in a private field and sends every set through SetField, which
 * stores the value and raises PropertyChanged under the property's own name.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DordeNex
{
    /// <summary>
    /// What the window shows of the meter (the resource KeyPerson). Each change is told to the
    /// bindings, since the receive thread sets most of it.
    /// </summary>
    public class Person : INotifyPropertyChanged
    {
        private string companyName;

        private string version;

        /// <summary>
        /// The list starts empty rather than null, so a binding to OpmWaveList has a collection
        /// from the start. Replacing the whole collection raises PropertyChanged, while adding to
        /// it is reported by the collection's own CollectionChanged.
        /// </summary>
        private ObservableCollection<short> opmWaveList = new ObservableCollection<short>();

        private byte comAddress;

        private string wave1Value;

        private string wave2Value;

        private string wave3Value;

        private string opmWave;

        private string opmValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public string CompanyName
        {
            get { return companyName; }
            set { SetField(ref companyName, value); }
        }

        public string Version
        {
            get { return version; }
            set { SetField(ref version, value); }
        }

        public ObservableCollection<short> OpmWaveList
        {
            get { return opmWaveList; }
            set { SetField(ref opmWaveList, value); }
        }

        public byte Com_address
        {
            get { return comAddress; }
            set { SetField(ref comAddress, value); }
        }

        public string Wave1Value
        {
            get { return wave1Value; }
            set { SetField(ref wave1Value, value); }
        }

        public string Wave2Value
        {
            get { return wave2Value; }
            set { SetField(ref wave2Value, value); }
        }

        public string Wave3Value
        {
            get { return wave3Value; }
            set { SetField(ref wave3Value, value); }
        }

        public string OpmWave
        {
            get { return opmWave; }
            set { SetField(ref opmWave, value); }
        }

        public string OpmValue
        {
            get { return opmValue; }
            set { SetField(ref opmValue, value); }
        }

        /// <summary>
        /// SetField makes no comparison, so it raises the event even when the new value equals the
        /// old one. CallerMemberName fills in the setter's name, so Com_address reports
        /// "Com_address".
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            // With no subscriber, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
