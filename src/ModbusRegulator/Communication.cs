/*
 * Reads and writes blocks of a regulator's holding registers over a serial EasyModbus client,
 * splitting each request into chunks of at most MaxRead or MaxWrite registers. The caller sets the
 * port properties first, then calls Connect, which builds the client that every read and write
 * uses, so those calls need Connect to have run. The block read and the block write hold
 * MainWindow.locker for the whole transfer, so other code locking the same object can't interleave
 * its requests with a chunked transfer.
 */
using EasyModbus;
using System;
using System.IO.Ports;

namespace ModbusRegulator
{
    public class Communication
    {
        #region Properties
        public int QuantityOfRegisters { get; set; }
        public int MaxRead { get; set; }
        public int MaxWrite { get; set; }
        public string PortName { get; set; }
        public Parity ModbusParity { get; set; }
        public StopBits ModbusStopBits { get; set; }
        public byte ModbusId { get; set; }
        public int BaudRate { get; set; }
        #endregion

        private ModbusClient modbusClient;

        public Communication()
        {
            // Default chunk sizes; Device.LoadParameters can overwrite them from the MaxRead and
            // MaxWrite entries of its parameter list.
            this.MaxRead = 10;
            this.MaxWrite = 10;
        }

        #region Connection - Disconnect
        /// <summary>
        /// Connection to a regulator with setted parameters.
        /// </summary>
        public void Connect()
        {
            // Each Connect replaces the client with a new one built from the current property
            // values.
            modbusClient = new ModbusClient(PortName);
            modbusClient.UnitIdentifier = ModbusId;
            modbusClient.Baudrate = BaudRate;
            modbusClient.Parity = ModbusParity;
            modbusClient.StopBits = ModbusStopBits;
            modbusClient.ConnectionTimeout = 500;
            modbusClient.Connect();
        }

        /// <summary>
        /// Disconnection from a regulator.
        /// </summary>
        public void Disconnect()
        {
            // Calling this before Connect, or on a closed link, does nothing.
            if (modbusClient != null)
            {
                if (modbusClient.Connected)
                {
                    modbusClient.Disconnect();
                }
            }
        }
        #endregion

        #region Read&Write Method
        /// <summary>
        /// Read registers from regulator with FC3.
        /// </summary>
        /// <param name="startingAdress">The first adress of the regulator from which the registries are to be read</param>
        /// <param name="quantityOfReadRegisters">Quantity of registers read</param>
        /// <returns>Customer data array</returns>
        public int[] ReadRegistersValue(int startingAdress, int quantityOfReadRegisters)
        {
            lock (MainWindow.locker)
            {
                int idx = startingAdress;
                int unreadReg = quantityOfReadRegisters;
                int[] readBuffer = new int[MaxRead];
                int[] allRegisters = new int[quantityOfReadRegisters];

                // Runs ceil(n / MaxRead) - 1 full chunks and leaves the last chunk to the block
                // below; with n = 25 and MaxRead = 10 that is 2 reads of 10, then 5 at start + 20,
                // and with n = 0 the loop never runs and an empty array is returned.
                for (int i = 0; i < Math.Ceiling((float)quantityOfReadRegisters / MaxRead) - 1; i++)
                {
                    readBuffer = modbusClient.ReadHoldingRegisters(idx, readBuffer.Length);
                    for (int j = 0; j < readBuffer.Length; j++)
                    {
                        // idx - startingAdress turns the device address into a position in the
                        // result array.
                        allRegisters[(idx - startingAdress) + j] = readBuffer[j];
                    }
                    idx += readBuffer.Length;
                    unreadReg -= readBuffer.Length;

                }
                // The last chunk can be full as well as partial: with n = 20, one loop pass reads
                // 10 and this block reads the other 10.
                if (unreadReg > 0)
                {
                    readBuffer = modbusClient.ReadHoldingRegisters(idx, unreadReg);

                    for (int j = 0; j < unreadReg; j++)
                    {
                        allRegisters[(idx - startingAdress) + j] = readBuffer[j];
                    }
                }
                return allRegisters;
            }
        }
        /// <summary>
        /// Read one holding register from regulator with FC3.
        /// </summary>
        /// <param name="startingAdress">Specific address of register</param>
        /// <returns></returns>
        public int ReadOneRegisterValue(int startingAdress)
        {
            // A single read of one register, made without taking MainWindow.locker.
            return modbusClient.ReadHoldingRegisters(startingAdress, 1)[0];
        }
        /// <summary>
        /// Write array on the regulator registers.
        /// </summary>
        /// <param name="startingAdress">The first adress of the regulator to which the registries are to be written</param>
        /// <param name="AllRegValues">Customer data array</param>
        public void WriteRegistersValue(int startingAdress, double[] AllRegValues)
        {
            lock (MainWindow.locker)
            {
                int[] writeBuffer = new int[MaxWrite];
                int idx = startingAdress;
                int quantityNotWrittenReg = AllRegValues.Length;

                // Splits the same way as the read, so 15 values with MaxWrite = 10 become one
                // write of 10, then one of 5.
                for (int i = 0; i < Math.Ceiling((float)AllRegValues.Length / MaxWrite) - 1; i++)
                {
                    for (int j = 0; j < writeBuffer.Length; j++)
                    {
                        // The cast to int drops any fraction, so 12.7 is sent as 12.
                        writeBuffer[j] = (int)AllRegValues[idx - startingAdress + j];
                    }
                    modbusClient.WriteMultipleRegisters(idx, writeBuffer);
                    idx += MaxWrite;
                    quantityNotWrittenReg -= MaxWrite;

                }
                if (quantityNotWrittenReg > 0)
                {

                    // Sized to the remainder, so this last request writes only the registers that
                    // are left.
                    int[] buffer = new int[quantityNotWrittenReg];
                    for (int j = 0; j < quantityNotWrittenReg; j++)
                    {
                        buffer[j] = (int)AllRegValues[idx - startingAdress + j];
                    }
                    modbusClient.WriteMultipleRegisters(idx, buffer);
                }
            }
        }
        #endregion
    }

}
