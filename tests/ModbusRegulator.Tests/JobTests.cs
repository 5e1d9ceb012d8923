using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace ModbusRegulator.Tests
{
    /// <summary>
    /// One test a job, each doing what its handler in MainWindow or VisualizationWindow does.
    /// </summary>
    public class JobTests
    {
        #region Helpers
        /// <summary>
        /// Read a Device from XML as WorkWithFiles.DeserializeXmlToObject does.
        /// </summary>
        private static Device Deserialize(string xmlFilename)
        {
            using (StreamReader file = new StreamReader(xmlFilename))
            using (XmlReader xmlReader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                return (Device)new XmlSerializer(typeof(Device)).Deserialize(xmlReader);
            }
        }

        /// <summary>
        /// Write an object to XML as WorkWithFiles.SerializeObjectToXml does.
        /// </summary>
        private static void Serialize(object model, string xmlFilename)
        {
            using (StreamWriter file = new StreamWriter(xmlFilename))
            {
                // The serializer is built from the runtime type rather than from object, so any
                // model is written with its own element names.
                new XmlSerializer(model.GetType()).Serialize(file, model);
            }
        }
        #endregion

        [Fact]
        public void StartLoadsTheShippedConfigurationAndItsParameters()
        {
            // The shipped file is expected to describe 55 registers at addresses 0 to 54,
            // read-only below 5 and writable from 5. LoadParameters is expected to copy MaxRead
            // 10, MaxWrite 10 and the count 55 into Communication.
            Device regulator = Deserialize("defaultConfiguration.xml");
            Communication com = new Communication();
            regulator.LoadParameters(com);

            Assert.Equal(Enumerable.Range(0, 55), regulator.Registers.Select(r => r.Adress));
            Assert.Equal(Enumerable.Range(0, 55).Select(a => a >= 5), regulator.Registers.Select(r => r.Write));
            Assert.Equal(new[] { 10, 10, 55 }, new[] { com.MaxRead, com.MaxWrite, com.QuantityOfRegisters });
        }

        [Fact]
        public void ConnectReadsTheDecimalPointAndAFailureClosesThePort()
        {
            using (RegulatorLink link = new RegulatorLink())
            {
                link.Regulator.HoldingRegisters[37] = 2;
                Communication com = link.Connect(1);
                Assert.Equal(2, com.ReadOneRegisterValue(37));
                com.Disconnect();

                Communication wrongId = link.Connect(7);
                Assert.Throws<TimeoutException>(() => wrongId.ReadOneRegisterValue(37));
                wrongId.Disconnect();
                // Disconnect closes the port, and SerialPort throws InvalidOperationException when
                // a closed port is read or written.
                Assert.Throws<InvalidOperationException>(() => wrongId.ReadOneRegisterValue(37));
            }
        }

        [Fact]
        public void ReadAllFillsEveryRegisterWithTheDecimalPoint()
        {
            using (RegulatorLink link = new RegulatorLink())
            {
                short[] table = link.Regulator.HoldingRegisters;
                for (int i = 0; i < table.Length; i++)
                {
                    // Seeds distinct values, some negative. Address 0 holds -2345 and address 54
                    // holds 3055, all within short.
                    table[i] = (short)(i * 100 - 2345);
                }
                // A decimal point of 1 means registers 0 and 5 are expected divided by ten: -2345
                // becomes -234.5 and -1845 becomes -184.5.
                table[37] = 1;
                Device regulator = Deserialize("defaultConfiguration.xml");
                Communication com = link.Connect(1);
                regulator.LoadParameters(com);
                // Set after LoadParameters so the configured 10 does not overwrite it. 7 does not
                // divide 55.
                com.MaxRead = 7;

                regulator.RValuesFromArrayToModel(com.ReadRegistersValue(0, com.QuantityOfRegisters), 0);

                // Only registers 0 and 5 are scaled. Every other value, the decimal point at 37
                // included, is expected unchanged.
                Assert.Equal(table.Select((v, i) => i == 0 || i == 5 ? v / 10.0 : v), regulator.Registers.Select(r => r.RValue));
            }
        }

        [Fact]
        public void WriteAllWritesTheSetPointsAndReadsThemBack()
        {
            using (RegulatorLink link = new RegulatorLink())
            {
                link.Regulator.HoldingRegisters[37] = 2;
                Device regulator = Deserialize("defaultConfiguration.xml");
                Communication com = link.Connect(1);
                regulator.LoadParameters(com);
                com.MaxWrite = 7;
                regulator.GlobalDecimalPoint = com.ReadOneRegisterValue(37);
                foreach (Register r in regulator.Registers)
                {
                    r.SetPointRValue = r.Adress * 3 - 100;
                }
                // With two decimals, 25.75 is expected on the wire as 2575.
                regulator.Registers[5].SetPointRValue = 25.75;
                // Register 37 lies inside the written range, so its set point stays 2 and the
                // decimal point is not changed by the write.
                regulator.Registers[37].SetPointRValue = 2;

                // 50 registers from address 5 cover 5 to 54, the writable part. With MaxWrite 7,
                // that range does not divide evenly.
                com.WriteRegistersValue(5, regulator.SetpointRValuesFromModelToArray(5, 50));
                // Worked values: address 6 gives 6*3-100 = -82, and address 54 gives 62.
                int[] written = Enumerable.Range(5, 50).Select(a => a == 5 ? 2575 : a == 37 ? 2 : a * 3 - 100).ToArray();
                Assert.Equal(written, link.Regulator.HoldingRegisters.Skip(5).Select(v => (int)v));
                // The same 50 registers are read back through Communication, so the write path and
                // the read path must agree with the table checked just above.
                Assert.Equal(written, com.ReadRegistersValue(5, com.QuantityOfRegisters - 5));
            }
        }

        [Fact]
        public void WriteOneChangesOnlyTheSelectedRegister()
        {
            using (RegulatorLink link = new RegulatorLink())
            {
                short[] table = link.Regulator.HoldingRegisters;
                for (int i = 0; i < table.Length; i++)
                {
                    table[i] = (short)i;
                }
                // The table's decimal point is 0, and the set point 321 is expected to land
                // unscaled.
                table[37] = 0;
                // Copied before the write, so the comparison catches any change beyond address 12.
                short[] expected = (short[])table.Clone();
                expected[12] = 321;
                Device regulator = Deserialize("defaultConfiguration.xml");
                Communication com = link.Connect(1);
                regulator.Registers[12].SetPointRValue = 321;

                // A single one-register write at 12; every other address must keep its index as
                // value.
                com.WriteRegistersValue(12, regulator.SetpointRValuesFromModelToArray(12, 1));

                Assert.Equal(expected, table);
            }
        }

        [Fact]
        public void VisualizationTickShowsPvPidSvAndThePanelBits()
        {
            using (RegulatorLink link = new RegulatorLink())
            {
                short[] table = link.Regulator.HoldingRegisters;
                // With decimal point 2, 2534 is expected as PV 25.34 and 3000 at address 5 as SV
                // 30. The 57 at address 1 is expected as PID unscaled.
                table[0] = 2534;
                table[1] = 57;
                // 215 = 128+64+16+4+2+1 sets every bit of the low byte except 32 and 8.
                table[2] = 128 + 64 + 16 + 4 + 2 + 1;
                table[5] = 3000;
                table[37] = 2;
                Device regulator = Deserialize("defaultConfiguration.xml");
                Communication com = link.Connect(1);
                regulator.GlobalDecimalPoint = com.ReadOneRegisterValue(37);
                Measurement measurement = new Measurement();
                measurement.StartTime = DateTime.Now;
                // ActualTime is 1.5 s after StartTime and is expected back as TimeDouble 1.5.
                measurement.ActualTime = measurement.StartTime.AddSeconds(1.5);

                regulator.RValuesFromArrayToModel(com.ReadRegistersValue(0, 6), 0);
                // The six model values of registers 0 to 5 are expected to become exactly one
                // Value.
                measurement.AddMeasurementValue(regulator.RValuesFromModelToArray(0, 6, false));

                Assert.Equal(new[] { 25.34, 57, 30 }, new[] { measurement.ActualPV, measurement.ActualPID, measurement.ActualSV });
                Value v = measurement.MeasurementValues.Single();
                Assert.Equal(new[] { true, false, true, false, true }, new[] { v.Out1, v.AutoTunning, v.Alarm1, v.Alarm2, v.ComLigth });
                Assert.Equal(1.5, v.TimeDouble);
            }
        }

        [Fact]
        public void SavedConfigurationLoadsBackWithItsRegistersAndParameters()
        {
            Device regulator = Deserialize("defaultConfiguration.xml");
            // A set point, a minimum, a fixed decimal point flag and an added parameter make the
            // round trip carry values beyond those in the shipped file.
            regulator.Registers[5].SetPointRValue = 25.5;
            regulator.Registers[5].MinRValue = "-10";
            regulator.Registers[7].FixedDecimalPoint = true;
            regulator.AddParameter("MaxRead", 4);
            string path = Path.GetTempFileName();

            Serialize(regulator, path);
            Device loaded = Deserialize(path);
            // Deleted before the asserts, so a failing assert leaves no temp file behind.
            File.Delete(path);

            // Registers and parameters are compared element by element, in order, through
            // ToString.
            Assert.Equal(regulator.Registers.Select(r => r.ToString()), loaded.Registers.Select(r => r.ToString()));
            Assert.Equal(regulator.ComParameters.Select(p => p.ToString()), loaded.ComParameters.Select(p => p.ToString()));
        }

        [Fact]
        public void SavedMeasurementHoldsTimeDoubleAndNotTime()
        {
            Measurement measurement = new Measurement();
            measurement.StartTime = DateTime.Now;
            measurement.ActualTime = measurement.StartTime.AddSeconds(2.25);
            // ProcessValue 21.5 is expected to come from the first of the six values.
            measurement.AddMeasurementValue(new double[] { 21.5, 40, 128, 0, 0, 22 });
            string path = Path.GetTempFileName();

            Serialize(measurement.MeasurementValues, path);
            string xml = File.ReadAllText(path);
            File.Delete(path);

            Assert.Contains("<TimeDouble>2.25</TimeDouble>", xml);
            Assert.Contains("<ProcessValue>21.5</ProcessValue>", xml);
            // The raw Time value is expected to be left out of the XML, and only TimeDouble
            // written.
            Assert.DoesNotContain("<Time>", xml);
        }

        [Fact]
        public void DecimalPointIsFixedOrGlobalWithinTheRegisterOrNone()
        {
            Device regulator = new Device();
            regulator.GlobalDecimalPoint = 2;
            Register fixedPoint = new Register { DecimalPoint = 1, FixedDecimalPoint = true };
            Register within = new Register { DecimalPoint = 3 };
            Register beyond = new Register { DecimalPoint = 1 };

            // With global 2: the fixed register uses its own 1, so 1234 gives 123.4. DecimalPoint
            // 3, not below 2, takes the global 2 and gives 12.34. DecimalPoint 1, below 2, gets
            // none and leaves 1234.
            Assert.Equal(new[] { 123.4, 12.34, 1234 }, new[] { fixedPoint, within, beyond }.Select(r => regulator.addDecimalPoint(r, 1234)));
            fixedPoint.SetPointRValue = 0.7;
            within.SetPointRValue = 4.35;
            beyond.SetPointRValue = 1234;
            // The reverse direction: 0.7 with one place gives 7, 4.35 with two places gives 435,
            // and 1234 stays 1234.
            Assert.Equal(new[] { 7, 435, 1234 }, new[] { fixedPoint, within, beyond }.Select(r => regulator.removeDecimalPoint(r, true)));
        }
    }
}
