using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace ModbusRegulator
{
    /// <summary>
    /// Object, where are values from time.
    /// Process value: From regulator is red register 0.
    /// PID Control Value: Is red from regulator on adress 1.
    /// Panel indication Value: Is bit from number on register 2 bit 7.
    /// Setting value: Setting value from regulator.
    /// Time: Is shown timespan time difference from start measurement.
    /// </summary>
    public class Value
    {
        /// <summary>
        /// Visible value on the screen from regulator.
        /// </summary>
        public double ProcessValue { get; set; }
        private double pidControlValue;
        /// <summary>
        /// The internal counting value from regulator.
        /// </summary>
        public double PidControlValue
        {
            get
            {
                return pidControlValue;
            }
            set
            {
                pidControlValue = value;

            }
        }
        double panelIndicationValue;
        /// <summary>
        /// Displayed output value of controller to load.
        /// </summary>
        public double PanelIndicationValue
        {
            get
            {
                return panelIndicationValue;
            }
            set
            {
                panelIndicationValue = value;
                // Every assignment recomputes the flag properties below from the new number.
                PanelIndication();

            }
        }
        /// <summary>
        /// Setted value by user from regulator.
        /// </summary>
        public double SettingValue { get; set; }

        #region PanelIndicationValue converting
        public bool Out1 { get; set; }
        public bool AutoTunning { get; set; }
        public bool Alarm1 { get; set; }
        public bool Alarm2 { get; set; }
        public bool ComLigth { get; set; }
        #endregion

        TimeSpan time;
        /// <summary>
        /// Timme Span between first value.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public TimeSpan Time
        {
            get
            {
                return time;
            }
            set
            {
                this.time = value;
                // Time is excluded from XML, so TimeDouble is the copy that gets saved. It is
                // rounded to hundredths of a second, so 1.2345 s becomes 1.23.
                this.TimeDouble = Math.Round(value.TotalSeconds, 2);
            }
        }
        public Double TimeDouble { get; set; }
        public Value()
        {

        }
        /// <summary>
        /// For Debugging.
        /// </summary>
        /// <returns>Outputs</returns>
        public override string ToString()
        {
            return this.ProcessValue + " " + this.PidControlValue + " " + this.PanelIndicationValue + " " + this.SettingValue + " " + this.Time;
        }
       /// <summary>
       /// Convert double panel indication value from regulator to bit logic svalue by bits on specific adress
       /// </summary>
        public void PanelIndication()
        {
            // The cast truncates any fraction. Bits are peeled from the top: 128 Out1, 32
            // AutoTunning, 16 Alarm1, 8 Alarm2 and 1 ComLigth. 64, 4 and 2 are subtracted without
            // setting a flag. Example: 145 = 128 + 16 + 1 sets Out1, Alarm1 and ComLigth. Negative
            // values clear every flag.
            int dec = (int)PanelIndicationValue;
            if (dec >= 128)
            {
                this.Out1 = true;
                dec = dec - 128;
            }
            else
            {
                this.Out1 = false;
            }
            // Bit 64 has no flag but must still be subtracted so the lower tests see the right
            // remainder.
            if (dec >= 64)
            {
                dec = dec - 64;
            }
            if (dec >= 32)
            {
                this.AutoTunning = true;
                dec = dec - 32;
            }
            else
            {
                this.AutoTunning = false;
            }
            if (dec >= 16)
            {
                this.Alarm1 = true;
                dec = dec - 16;
            }
            else
            {
                this.Alarm1 = false;
            }
            if (dec >= 8)
            {
                this.Alarm2 = true;
                dec = dec - 8;
            }
            else
            {
                this.Alarm2 = false;
            }
            if (dec >= 4)
            {
                dec = dec - 4;
            }
            if (dec >= 2)
            {
                dec = dec - 2;
            }
            if (dec >= 1)
            {
                this.ComLigth = true;
                dec = dec - 1;
            }
            else
            {
                this.ComLigth = false;
            }
        }
    }

    /// <summary>
    /// A group of object Value, which is added.
    /// </summary>
    public class Measurement : INotifyPropertyChanged
    {
        public ObservableCollection<Value> MeasurementValues { get; set; }
        private double actualPV;
        public double ActualPV
        {
            get
            {
                return actualPV;
            }
            set
            {
                actualPV = value;
                CallChange("ActualPV");
            }
        }
        private double actualPID;
        public double ActualPID
        {
            get
            {
                return actualPID;
            }
            set
            {
                actualPID = value;
                CallChange("ActualPID");
            }
        }
        private double actualSV;
        public double ActualSV
        {
            get
            {
                return actualSV;
            }
            set
            {
                actualSV = value;
                CallChange("ActualSV");
            }
        }

        private bool measured;
        public bool Measured
        {
            get
            {
                return measured;
            }
            set
            {
                measured = value;
                CallChange("Measured");
            }
        }
        /// <summary>
        /// StartTime is set when a run starts. ActualTime must be updated before each
        /// AddMeasurementValue so Time is the offset from that start.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime ActualTime { get; set; }
        public Measurement()
        {
            this.MeasurementValues = new System.Collections.ObjectModel.ObservableCollection<Value>();
            ActualPV = 0;
            ActualPID = 0;
            ActualSV = 0;
            this.Measured = false;
        }
        /// <summary>
        /// Add new measurement value in the list from new red values from regulator.
        /// </summary>
        /// <param name="mValues">process Value, PID control value, Panel Indication and Setting value</param>
        public void AddMeasurementValue(double[] mValues)
        {
            // mValues needs at least six entries: 0 process value, 1 PID output, 2 panel bits and
            // 5 setting value. Entries 3 and 4 are not used.
            Value v = new Value();
            v.Time = this.ActualTime - this.StartTime;
            v.ProcessValue = mValues[0];
            ActualPV = mValues[0];
            v.PidControlValue = mValues[1];
            ActualPID = v.PidControlValue;
            // Assigning this also decodes the panel flags on v.
            v.PanelIndicationValue = mValues[2];
            v.SettingValue = mValues[5];
            ActualSV = mValues[5];
            this.MeasurementValues.Add(v);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Call binding method.
        /// </summary>
        /// <param name="property">The symbol and locate, which property should be binding.</param>
        public void CallChange(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property));
            }
        }
    }

    /// <summary>
    /// Default parameters for measurement communication.
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// Device.LoadParameters reads the names MaxRead, MaxWrite and QuantityOfRegisters.
        /// </summary>
        public string Name { get; set; }
        public int Value { get; set; }
        public Parameter()
        {
        }
        public override string ToString()
        {
            return Name + " " + Value;
        }

    }
}
