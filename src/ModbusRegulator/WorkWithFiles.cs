using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Win32;
using System.Windows;

namespace ModbusRegulator
{
    /// <summary>
    /// Serializes objects into xml files and deserializes them back. Communication with os file manager.
    /// </summary>
    public class WorkWithFiles
    {
        public string PathAppData { get; set; }
        /// <summary>
        /// Deserialize xml to Register device object.
        /// </summary>
        /// <param name="regulator">Object, where will be red deserialized data from file.</param>
        /// <param name="XmlFilename">Name of file, where are deserialize data</param>
        public void DeserializeXmlToObject(ref Device regulator, string XmlFilename)
        {
            // A missing file leaves regulator unchanged. The ref parameter lets a found file
            // replace the caller's object entirely.
            if (File.Exists(XmlFilename))
            {
                XmlSerializer serializer = new XmlSerializer(regulator.GetType());
                // While reading, DTDs are rejected and no external resources are resolved.
                using (StreamReader file = new StreamReader(XmlFilename))
                using (XmlReader xmlReader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    regulator = (Device)serializer.Deserialize(xmlReader);
                }
            }
        }
        /// <summary>
        /// Serialize object to xml.
        /// </summary>
        /// <param name="model">Someone object with data, which wobject will be serialize.</param>
        /// <param name="XmlFilename">Name of file, where will be serialized data.</param>
        public void SerializeObjectToXml(object model, string XmlFilename)
        {
            // Errors are shown to the user and swallowed, so callers cannot tell that a save
            // failed.
            try
            {
                XmlSerializer serializer = new XmlSerializer(model.GetType());
                using (StreamWriter file = new StreamWriter(XmlFilename))
                {
                    serializer.Serialize(file, model);
                }
            }
            catch (Exception ez)
            {
                MessageBox.Show(ez.Message);
                return;
            }

        }
        /// <summary>
        /// Load xml and deserialize data from it. If not exist file, it will create path and will open interface where you can choose path. If not exist default settings, it will create.
        /// </summary>
        /// <param name="regulator">Object, where will be red deserialized data from file.</param>
        public void LoadDefaultConfiguration(ref Device regulator)
        {
            try
            {
                // The folder lives under the user's roaming application data.
                PathAppData = System.IO.Path.Combine(
                               System.Environment.GetFolderPath(
                               System.Environment.SpecialFolder.ApplicationData), "ModbusRegulator");
                if (!Directory.Exists(PathAppData)) Directory.CreateDirectory(PathAppData);
            }
            catch
            {
                MessageBox.Show("Failed to create folder" + PathAppData + ". Please check your authorization.");
            }
            // PathAppData is reassigned here to the file path, so afterwards it no longer names
            // the folder.
            if (!File.Exists(PathAppData = Path.Combine(PathAppData, "defaultConfiguration.xml")))
            {
                try
                {
                    MessageBox.Show("Unable to load configuration file" + PathAppData + ". Please enter the path to the configuration file");
                    // The chosen file is loaded and then copied to the default path, so later
                    // starts load it without asking.
                    this.DeserializeXmlToObject(ref regulator, this.OpenFileDialog());
                    SerializeObjectToXml(regulator, PathAppData);
                }
                catch (Exception ez)
                {
                    MessageBox.Show("The following error occurred while creating the configuration file: " + ez.Message);
                }
            }
            else
            {
                try
                {
                    this.DeserializeXmlToObject(ref regulator, PathAppData);
                }
                catch (Exception ez)
                {
                    MessageBox.Show("The following error occurred while loading the settings: " + ez.Message);
                }
            }
        }

        /// <summary>
        /// Open interface for  communication with OS file manager, select path and return path to OS file system object.
        /// </summary>
        /// <returns>Selected path as string.</returns>
        public string OpenFileDialog()
        {
            string fileName = null;
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = "xml";
            dlg.Filter = "XML Files|*.xml";
            if (dlg.ShowDialog() == true) fileName = dlg.FileName;
            // Cancelling or closing the dialog throws instead of returning null. Callers depend on
            // their catch blocks for that case.
            if (fileName == null) throw new FileNotFoundException("File not found");
            return fileName;

        }
        /// <summary>
        /// Open interface for  communication with OS file manager, select path and return path to OS file system object.
        /// </summary>
        /// <returns>Selected path as string.</returns>
        public string SaveFileDialog()
        {
            string fileName = null;
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = "ConfigurationFile.xml"; // Default file name
            dlg.Filter = "XML Files|*.xml";
            if (dlg.ShowDialog() == true) fileName = dlg.FileName;
            // Cancelling follows the same rule as OpenFileDialog.
            if (fileName == null) throw new FileNotFoundException("File not found");
            return fileName;
        }
    }
}
