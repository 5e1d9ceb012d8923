// Stands in for the regulator device (a PID temperature controller), which is not here: a Modbus RTU slave
// with a table of holding registers for one unit id on a serial port. It regulates nothing: it answers
// function 03 from its table and keeps what function 16 writes into it.
// Run: dotnet run --project stubs/Regulator -- PORT [UNITID]
using System;
using System.IO.Ports;
using System.Threading;
using EasyModbus;

namespace Regulator
{
    /// <summary>
    /// Regulator stand-in: holding registers served over Modbus RTU.
    /// </summary>
    public class RegulatorStandIn : IDisposable
    {
        #region Properties
        /// <summary>
        /// Table of holding registers, the index is the address.
        /// </summary>
        public short[] HoldingRegisters { get; set; }
        public byte UnitIdentifier { get; set; }
        #endregion

        private SerialPort serialPort;
        private Thread thread;
        private volatile bool running;

        public RegulatorStandIn(string portName, byte unitIdentifier, int quantityOfRegisters)
        {
            this.HoldingRegisters = new short[quantityOfRegisters];
            this.UnitIdentifier = unitIdentifier;
            this.serialPort = new SerialPort(portName);
            this.serialPort.ReadTimeout = 100;
        }

        public static void Main(string[] args)
        {
            using (RegulatorStandIn regulator = new RegulatorStandIn(args[0], args.Length > 1 ? byte.Parse(args[1]) : (byte)1, 55))
            {
                regulator.Start();
                Console.WriteLine("Regulator stand-in, unit id " + regulator.UnitIdentifier + ", serves " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Open the port and answer requests until disposed.
        /// </summary>
        public void Start()
        {
            this.serialPort.Open();
            this.running = true;
            this.thread = new Thread(this.Serve);
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        public void Dispose()
        {
            this.running = false;
            if (this.thread != null)
            {
                this.thread.Join();
            }
            this.serialPort.Close();
        }

        private void Serve()
        {
            while (this.running)
            {
                try
                {
                    this.Answer(this.ReadRequest());
                }
                catch (TimeoutException)
                {
                    // Silence on the line: a partial frame is dropped
                }
            }
        }

        /// <summary>
        /// Read one request frame, its length known from the function code.
        /// </summary>
        private byte[] ReadRequest()
        {
            byte[] header = this.Read(new byte[8], 0, 2);
            if (header[1] == 3)
            {
                return this.Read(header, 2, 6);
            }
            if (header[1] == 16)
            {
                this.Read(header, 2, 5);
                byte[] request = new byte[9 + header[6]];
                Array.Copy(header, request, 7);
                return this.Read(request, 7, request.Length - 7);
            }
            // Unknown function: the frame is skipped until silence
            while (true)
            {
                this.Read(header, 0, 1);
            }
        }

        private byte[] Read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = this.serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
            return buffer;
        }

        /// <summary>
        /// Answer a request for this unit id with a right CRC; others get no answer, as on a bus.
        /// </summary>
        private void Answer(byte[] request)
        {
            int length = request.Length - 2;
            if (request[0] != this.UnitIdentifier || ModbusClient.Crc(request, length) != (request[length] | request[length + 1] << 8))
            {
                return;
            }
            int address = request[2] << 8 | request[3];
            int quantity = request[4] << 8 | request[5];
            byte[] answer;
            if (address + quantity > this.HoldingRegisters.Length)
            {
                answer = new byte[] { 0, (byte)(request[1] | 0x80), 2, 0, 0 };
            }
            else if (request[1] == 3)
            {
                answer = new byte[5 + 2 * quantity];
                answer[1] = 3;
                answer[2] = (byte)(2 * quantity);
                for (int i = 0; i < quantity; i++)
                {
                    answer[3 + 2 * i] = (byte)(this.HoldingRegisters[address + i] >> 8);
                    answer[4 + 2 * i] = (byte)this.HoldingRegisters[address + i];
                }
            }
            else
            {
                for (int i = 0; i < quantity; i++)
                {
                    this.HoldingRegisters[address + i] = (short)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                }
                answer = new byte[8];
                Array.Copy(request, 1, answer, 1, 5);
            }
            answer[0] = request[0];
            ushort crc = ModbusClient.Crc(answer, answer.Length - 2);
            answer[answer.Length - 2] = (byte)crc;
            answer[answer.Length - 1] = (byte)(crc >> 8);
            this.serialPort.Write(answer, 0, answer.Length);
        }
    }
}
