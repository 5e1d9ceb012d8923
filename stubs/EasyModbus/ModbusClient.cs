// Replaces the EasyModbus package (EasyModbusTCP), which cannot be had here: a small Modbus RTU master
// on System.IO.Ports.SerialPort with only the members that Communication calls.
using System;
using System.IO;
using System.IO.Ports;

namespace EasyModbus
{
    /// <summary>
    /// Modbus RTU master on a serial port.
    /// </summary>
    public class ModbusClient
    {
        #region Properties
        public byte UnitIdentifier { get; set; }
        public int Baudrate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        /// <summary>
        /// Read and write timeout of the port in milliseconds.
        /// </summary>
        public int ConnectionTimeout { get; set; }
        public bool Connected
        {
            get
            {
                return this.serialPort.IsOpen;
            }
        }
        #endregion

        private SerialPort serialPort;

        public ModbusClient(string serialPort)
        {
            this.serialPort = new SerialPort(serialPort);
        }

        #region Connection - Disconnect
        /// <summary>
        /// Open the port with the settings given after construction, 8 data bits.
        /// </summary>
        public void Connect()
        {
            this.serialPort.BaudRate = this.Baudrate;
            this.serialPort.Parity = this.Parity;
            this.serialPort.StopBits = this.StopBits;
            this.serialPort.DataBits = 8;
            this.serialPort.ReadTimeout = this.ConnectionTimeout;
            this.serialPort.WriteTimeout = this.ConnectionTimeout;
            this.serialPort.Open();
        }

        /// <summary>
        /// Close the port.
        /// </summary>
        public void Disconnect()
        {
            this.serialPort.Close();
        }
        #endregion

        #region Read&Write Method
        /// <summary>
        /// Read holding registers with FC3.
        /// </summary>
        /// <param name="startingAddress">Address of the first register</param>
        /// <param name="quantity">Quantity of registers read</param>
        /// <returns>Signed 16-bit values of the registers</returns>
        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            // No range check on startingAddress or quantity in this stub; EasyModbus throws
            // ArgumentException for a quantity above 125.
            byte[] answer = this.Transmit(new byte[] { this.UnitIdentifier, 3, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(quantity >> 8), (byte)quantity }, 5 + 2 * quantity);
            int[] values = new int[quantity];
            for (int i = 0; i < quantity; i++)
            {
                values[i] = (short)(answer[3 + 2 * i] << 8 | answer[4 + 2 * i]);
            }
            return values;
        }

        /// <summary>
        /// Write holding registers with FC16.
        /// </summary>
        /// <param name="startingAddress">Address of the first register</param>
        /// <param name="values">Values written, 16 bits each</param>
        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            byte[] request = new byte[7 + 2 * values.Length];
            request[0] = this.UnitIdentifier;
            request[1] = 16;
            request[2] = (byte)(startingAddress >> 8);
            request[3] = (byte)startingAddress;
            request[4] = (byte)(values.Length >> 8);
            request[5] = (byte)values.Length;
            request[6] = (byte)(2 * values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                request[7 + 2 * i] = (byte)(values[i] >> 8);
                request[8 + 2 * i] = (byte)values[i];
            }
            this.Transmit(request, 8);
        }

        /// <summary>
        /// Send a request with its CRC and read the whole answer, checked.
        /// </summary>
        /// <param name="request">Unit id, function and data</param>
        /// <param name="answerLength">Length of a normal answer with its CRC</param>
        /// <returns>The answer</returns>
        private byte[] Transmit(byte[] request, int answerLength)
        {
            byte[] frame = new byte[request.Length + 2];
            Array.Copy(request, frame, request.Length);
            ushort crc = Crc(request, request.Length);
            frame[request.Length] = (byte)crc;
            frame[request.Length + 1] = (byte)(crc >> 8);
            this.serialPort.DiscardInBuffer();
            this.serialPort.Write(frame, 0, frame.Length);

            byte[] answer = new byte[answerLength];
            this.ReadAnswer(answer, 0, 2);
            // An exception answer: unit id, function | 0x80, exception code, CRC
            int length = (answer[1] & 0x80) != 0 ? 5 : answerLength;
            this.ReadAnswer(answer, 2, length - 2);
            // A bad CRC throws IOException here, where EasyModbus throws its
            // CRCCheckFailedException.
            if (Crc(answer, length - 2) != (answer[length - 2] | answer[length - 1] << 8))
            {
                throw new IOException("CRC error in the answer of the regulator");
            }
            if (answer[0] != request[0] || (answer[1] & 0x7F) != request[1])
            {
                throw new IOException("Unexpected answer of the regulator");
            }
            if (length == 5)
            {
                // Every exception answer throws IOException with its code, where EasyModbus throws
                // its own types, such as FunctionCodeNotSupportedException for code 1.
                throw new IOException("Modbus exception code " + answer[2]);
            }
            return answer;
        }

        /// <summary>
        /// Read bytes until the count is there; no byte within the timeout throws TimeoutException.
        /// </summary>
        private void ReadAnswer(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = this.serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// CRC-16 of Modbus RTU: polynomial 0xA001, start 0xFFFF; sent low byte first.
        /// </summary>
        /// <param name="frame">Bytes of the frame</param>
        /// <param name="length">Count of bytes from the start</param>
        /// <returns>CRC</returns>
        public static ushort Crc(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
        #endregion
    }
}
