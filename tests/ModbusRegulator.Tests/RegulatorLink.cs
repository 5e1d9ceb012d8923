/*
 * Gives each test a serial link of its own without hardware. socat joins two pseudo-terminals, the
 * RegulatorStandIn serves one end and Communication connects to the other. Dispose tears the
 * pieces down in reverse order.
 */
extern alias standin;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using standin::Regulator;

namespace ModbusRegulator.Tests
{
    /// <summary>
    /// A serial link of its own: socat makes a pty pair in a temp folder, the regulator stand-in serves one end.
    /// </summary>
    public sealed class RegulatorLink : IDisposable
    {
        public RegulatorStandIn Regulator { get; }
        public string PortName { get; }
        private Process socat;
        private string folder;

        public RegulatorLink()
        {
            // A fresh temp folder per link keeps the two link names from clashing between tests.
            this.folder = Directory.CreateTempSubdirectory("regulator").FullName;
            this.PortName = Path.Combine(this.folder, "ttyAPP");
            string regulatorPort = Path.Combine(this.folder, "ttyREG");
            this.socat = Process.Start("socat", "pty,raw,echo=0,link=" + regulatorPort + " pty,raw,echo=0,link=" + this.PortName);
            // Waits up to 100 × 50 ms = 5 s for socat to create both links, and goes on even if
            // they are still missing.
            for (int i = 0; i < 100 && !(File.Exists(regulatorPort) && File.Exists(this.PortName)); i++)
            {
                Thread.Sleep(50);
            }
            // Unit id 1 and 55 registers match the shipped configuration and the id the tests
            // connect with.
            this.Regulator = new RegulatorStandIn(regulatorPort, 1, 55);
            this.Regulator.Start();
        }

        /// <summary>
        /// Connect as the Connect button does.
        /// </summary>
        public Communication Connect(byte id)
        {
            Communication com = new Communication();
            com.PortName = this.PortName;
            com.BaudRate = 9600;
            com.ModbusParity = Parity.None;
            com.ModbusStopBits = StopBits.One;
            com.ModbusId = id;
            com.Connect();
            return com;
        }

        public void Dispose()
        {
            this.Regulator.Dispose();
            this.socat.Kill();
            this.socat.WaitForExit();
            Directory.Delete(this.folder, true);
        }
    }
}
