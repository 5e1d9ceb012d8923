using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace ModbusRegulator
{
    /// <summary>
    /// A register of a regulator
    /// </summary>
    public class Register : INotifyPropertyChanged
    {
        #region properties
        public string Name { get; set; }
        public int Adress { get; set; }
        public bool Write { get; set; }
        private double rValue;
        /// <summary>
        /// The setter always raises PropertyChanged, even when the value is unchanged.
        /// </summary>
        public double RValue
        {
            get
            {
                return rValue;
            }
            set
            {
                rValue = value;
                CallChange("RValue");
            }
        }

        public string MinRValue { get; set; }
        public string MaxRValue { get; set; }
        private double setPointRValue;
        public double SetPointRValue
        {
            get
            {
                return setPointRValue;
            }
            set
            {
                setPointRValue = value;
                CallChange("SetPointRValue");
            }
        }
        public int DecimalPoint { get; set; }
        public bool FixedDecimalPoint { get; set; }

        #endregion

        public Register()
        {
            this.RValue = 0;
        }
        /// <summary>
        /// For Debugging.
        /// </summary>
        /// <returns>Outputs</returns>
        public override string ToString()
        {
            return Adress + " " + Name + " " + this.Write.ToString() + " " + RValue + " " + MinRValue + " " + MaxRValue + " " + setPointRValue + " " + DecimalPoint + " " + FixedDecimalPoint.ToString();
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
    /// Regulator device with its registers and communication parameters.
    /// </summary>
    public class Device : INotifyPropertyChanged
    {
        #region Properties
        public ObservableCollection<Register> Registers { get; set; }
        public ObservableCollection<Parameter> ComParameters { get; set; }
        private bool connected;
        public bool Connected
        {
            get
            {
                return connected;
            }
            set
            {
                connected = value;
                CallChange("Connected");
            }
        }
        /// <summary>
        /// This is the decimal point count for registers whose own point is not fixed. It is filled
        /// from register 37.
        /// </summary>
        public double GlobalDecimalPoint { get; set; }
        #endregion

        public Device()
        {
            this.Registers = new ObservableCollection<Register>();
            this.ComParameters = new ObservableCollection<Parameter>();
            connected = false;

        }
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
        public event PropertyChangedEventHandler PropertyChanged;

        #region Register Methods
        /// <summary>
        /// Add a new register in the list
        /// </summary>
        /// <param name="adress">Adress of the register</param>
        /// <param name="name">Name of the register</param>
        /// <param name="write">True if it could write on the adress</param>
        public void AddRegister(string name, int adress, bool write)
        {
            Register r = new Register();
            r.Adress = adress;
            r.Name = name;
            r.Write = write;
            // Duplicates are allowed. The array methods use the position in this list, not Adress.
            this.Registers.Add(r);
        }
        /// <summary>
        /// Load Process Values and setting Values to the all registers with ofset.
        /// </summary>
        /// <param name="registersValue">Process Valuese</param>
        /// <param name="startingAdress">Ofset from a register where is reading began</param>
        public void RValuesFromArrayToModel(int[] registersValue, int startingAdress)
        {
            int quantityofRegisters = registersValue.Length;
            // Register 37 is taken only when address 37 lies inside the block just read. Example:
            // start 30 with 10 values uses index 7, while start 0 with 6 values leaves
            // GlobalDecimalPoint unchanged.
            if (37 - startingAdress >= 0 && quantityofRegisters > 37 - startingAdress)
            {
                // It is set before the loop so values from the same read are scaled with the new
                // point.
                this.GlobalDecimalPoint = registersValue[37-startingAdress];
            }
            int idx = 0;
            // Registers are matched by their position in the collection, so position must equal
            // address. If the list is shorter than the block, the trailing values are ignored.
            foreach (var r in this.Registers.Take(quantityofRegisters + startingAdress).Skip(startingAdress))
            {
                r.RValue = addDecimalPoint(r, registersValue[idx]);
                idx++;
            }
        }
        /// <summary>
        /// Load setPoint and Decimals point.
        /// </summary>
        /// <param name="startingAdress">Ofset from a register where is reading began</param>
        /// <param name="quantityOfRegisters">How manny rigests will be red</param>
        /// <returns></returns>
        public double[] SetpointRValuesFromModelToArray(int startingAdress, int quantityOfRegisters)
        {
            // Entries past the end of Registers stay 0.
            double[] temp = new double[quantityOfRegisters];
            int idx = 0;
            foreach (var r in this.Registers.Take(quantityOfRegisters + startingAdress).Skip(startingAdress))
            {
                // Passing true also copies each SetPointRValue into RValue, so the model shows the
                // setpoints afterwards.
                temp[idx] = removeDecimalPoint(r,true);
                idx++;
            }
            return temp;
        }
        /// <summary>
        /// Load Process Values and setting Values from the window to the array with ofset.
        /// </summary>
        /// <param name="startingAdress">Ofset from a register where is reading began</param>
        /// <param name="quantityOfRegisters">How manny rigests will be red</param>
        /// <param name="removeDecPoint">It is false if you don't need to set the value to the regulator but only to the window. Otherwise, true</param>
        /// <returns></returns>
        public double[] RValuesFromModelToArray(int startingAdress, int quantityOfRegisters, bool removeDecPoint)
        {
            double[] temp = new double[quantityOfRegisters];
            int idx = 0;
            foreach (var r in this.Registers.Take(quantityOfRegisters + startingAdress).Skip(startingAdress))
            {
                temp[idx] = r.RValue;
                // Without this flag the scaled display values are returned. With it they are
                // converted back to raw integers for writing.
                if (removeDecPoint)
                {
                    temp[idx] = removeDecimalPoint(r,false);

                }
                idx++;
            }
            return temp;
        }
        #endregion
        #region Parameters Methods

        /// <summary>
        /// Add a new parameter in the list
        /// </summary>
        /// <param name="name">Name of the parameter</param>
        /// <param name="value">Adress of the parameter</param>
        public void AddParameter(string name, int value)
        {
            Parameter p = new Parameter();
            p.Name = name;
            p.Value = value;
            this.ComParameters.Add(p);
        }
        /// <summary>
        /// Load default settings for communication.
        /// </summary>
        /// <param name="com">Measurements communication settings</param>
        public void LoadParameters(Communication com)
        {
            // Names match case-sensitively and unknown names are ignored. A repeated name
            // overwrites the earlier one, and a missing one keeps the current value.
            foreach (var param in this.ComParameters)
            {
                if (param.Name == "MaxRead")
                {
                    com.MaxRead = param.Value;
                }
                if (param.Name == "MaxWrite")
                {
                    com.MaxWrite = param.Value;
                }
                if (param.Name == "QuantityOfRegisters")
                {
                    com.QuantityOfRegisters = param.Value;
                }
            }
        }
        /// <summary>
        /// Load actual values into buffer values tor bind.
        /// </summary>
        public void ActualToSetpointValue()
        {
            foreach (var r in this.Registers)
            {
                r.SetPointRValue = r.RValue;
            }
        }
        /// <summary>
        /// LOad buffer values into actual values tor bind.
        /// </summary>
        public void SetPointToActualValue()
        {
            foreach (var r in this.Registers)
            {
                r.RValue = r.SetPointRValue;
            }
        }
        #endregion
        #region DecimalPoint Manipulation
        /// <summary>
        /// Scales a raw register value for display. Raw 1234 with fixed DecimalPoint 1 gives 123.4.
        /// Unfixed, with GlobalDecimalPoint 2 and DecimalPoint 3, it gives 12.34. Unfixed, with
        /// GlobalDecimalPoint above DecimalPoint, 1234 is returned unchanged.
        /// </summary>
        public double addDecimalPoint(Register r, double number)
        {
            if (r.FixedDecimalPoint)
            {
                return number / (Math.Pow(10, r.DecimalPoint));
            }
            else if (this.GlobalDecimalPoint <= r.DecimalPoint)
            {
                return number / (Math.Pow(10, this.GlobalDecimalPoint));

            }
            else
            {
                return number;
            }
        }

        /// <summary>
        /// Reverses addDecimalPoint, rounding to the nearest integer, so 123.4 with DecimalPoint 1
        /// becomes 1234. The last branch truncates instead of rounding.
        /// </summary>
        public int removeDecimalPoint(Register r, Boolean setPoint)
        {
            // With setPoint true, RValue is overwritten by SetPointRValue, which raises its change
            // notification.
            if (setPoint) r.RValue = r.SetPointRValue;
            if (r.FixedDecimalPoint)
            {
                return (int)Math.Round(r.RValue * (Math.Pow(10, r.DecimalPoint)));
            }
            else if (GlobalDecimalPoint <= r.DecimalPoint)
            {

                return (int)Math.Round(r.RValue * (Math.Pow(10, GlobalDecimalPoint)));

            }
            else
            {
                return (int)(r.RValue);
            }
        }
        #endregion
    }

}
