/*
 * Main WPF window for a Modbus regulator: it builds one Communication, one Device model and one
 * WorkWithFiles helper, loads a default configuration into the model and binds the window to it.
 * Combo box events copy serial settings into the Communication object, and Connect opens the link
 * and reads register 37 into the model. Read-all and write-all move register blocks between the
 * controller and the model, and Enter writes the single selected register. Connection state
 * decides which controls are enabled through comDown. The visualization window runs on its own
 * thread and shares the same three objects.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;

namespace ModbusRegulator
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned a new object each time a MainWindow is constructed, so any code that locks on
        /// it before construction finds it null.
        /// </summary>
        public static object locker;

        private Communication com;
        private Device regulator;
        private WorkWithFiles wwf;

        public MainWindow()
        {
            // The model must exist before LoadDefaultConfiguration takes it by ref, and that call
            // may replace it, so DataContext is set only afterwards.
            locker = new object(); 
            com = new Communication();
            regulator = new Device();
            wwf = new WorkWithFiles();
            // Загрузка конфигурации регулятора
            wwf.LoadDefaultConfiguration(ref regulator);
            // Загружаем параметры соединения
            regulator.LoadParameters(com);
            // Устанавливается контекст для Binding 
            this.DataContext = regulator;
            // Данный метод встроен в автоматизированную систему WPF
            InitializeComponent();
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // byte.Parse throws on text that is not a number from 0 to 255, and the catch
                // below then disconnects and resets the controls.
                com.ModbusId = byte.Parse(idTextBox.Text);
                com.Connect();
                // Нужно, так как правильные значения находятся в памяти контроллера, который мы опрашивали,
                // что бы понять какая точка (.) в регуляторе по умолчанию
                regulator.GlobalDecimalPoint = com.ReadOneRegisterValue(37);
                // Включаем регулятор
                regulator.Connected = true;
                // Passing true locks the port, speed, parity, stop bits and id fields while the
                // link is open.
                comDown(regulator.Connected);
                regulator.ActualToSetpointValue();
            }
            catch (Exception e1)
            {
                // Any failure lands here, including a bad id before Connect ran, and Disconnect is
                // still called.
                MessageBox.Show(e1.Message);
                com.Disconnect();
                regulator.Connected = false;
                comDown(regulator.Connected);
            }
        }
        
        /// <summary>
        /// Picks up the port the user chose once the list closes.
        /// </summary>
        private void portnameComboBox_DropDownClosed(object sender, EventArgs e)
        {
            com.PortName = portnameComboBox.Text;
        }

        private void portnameComboBox_Initialized(object sender, EventArgs e)
        {
            // Refills the list from the serial port names on the machine, then copies whatever
            // text the box shows into the connection.
            portnameComboBox.Items.Clear();
            // Извлекаем имена портов
            string[] names = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string item in names)
                portnameComboBox.Items.Add(item);

            com.PortName = portnameComboBox.Text;
        }

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                com.Disconnect();
                regulator.Connected = false;
                comDown(regulator.Connected);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message);
            }
        }

        private void parityComboBox_Initialized(object sender, EventArgs e)
        {
            // Enum.Parse throws ArgumentException when the text is not a Parity member name, and
            // this handler has no catch.
            com.ModbusParity = (Parity)Enum.Parse(typeof(Parity), parityComboBox.Text);
        }

        private void stopbitsComboBox_Initialized(object sender, EventArgs e)
        {
            com.ModbusStopBits = (StopBits)Enum.Parse(typeof(StopBits), stopbitsComboBox.Text);

        }

        private void parityComboBox_DropDownClosed(object sender, EventArgs e)
        {
            com.ModbusParity = (Parity)Enum.Parse(typeof(Parity), parityComboBox.Text);
        }

        private void stopbitsComboBox_DropDownClosed(object sender, EventArgs e)
        {
            com.ModbusStopBits = (StopBits)Enum.Parse(typeof(StopBits), stopbitsComboBox.Text);
        }

        private void baudrateComboBox_Initialized(object sender, EventArgs e)
        {
            // int.Parse throws FormatException on non-numeric text, and this handler does not
            // catch it.
            com.BaudRate = int.Parse(baudrateComboBox.Text);
        }

        private void baudrateComboBox_DropDownClosed(object sender, EventArgs e)
        {
            com.BaudRate = int.Parse(baudrateComboBox.Text);
        }

        private void WriteAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled while the synchronous write and read-back run, and re-enabled on both
                // the success and error paths.
                WriteAllButton.IsEnabled = false;
                // Пишем из модели в регулятор
                com.WriteRegistersValue(5, regulator.SetpointRValuesFromModelToArray(5, 50));
                // Получаем из регулятора и пишем в модель   
                regulator.RValuesFromArrayToModel(com.ReadRegistersValue(5, com.QuantityOfRegisters - 5), 5);
                // Присваиваем WriteValue ReadValue
                regulator.ActualToSetpointValue();
                WriteAllButton.IsEnabled = true;
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message);
                WriteAllButton.IsEnabled = true;
            }
        }

        private void ReadAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Получаем из регулятора и пишем в модель              
                regulator.RValuesFromArrayToModel(com.ReadRegistersValue(0, com.QuantityOfRegisters), 0);
                // Присваиваем WriteValue ReadValue
                regulator.ActualToSetpointValue();
                // Write-all becomes available only after a full read, and comDown(false) disables
                // it again on disconnect.
                WriteAllButton.IsEnabled = true;
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message);
            }
        }
        // Стартовая точка потока визуализации
        private void ThreadStartingPoint()
        {
            // Runs on the background STA thread and uses the same com, wwf and regulator objects
            // as the main window.
            VisualizationWindow visualizationWindow = new VisualizationWindow(com, wwf, regulator);
            visualizationWindow.ShowDialog(); // запуск окна
            // ShowDialog returns only when the window closes, and Dispatcher.Run then starts this
            // thread's message loop.
            Dispatcher.Run(); // запуск цикла обработки сообщений
        }

        private void comDown(bool connected)
        {
            // Only the true branch enables the register list and visualization menu and locks
            // configuration loading. Write-all is left to ReadAllButton_Click.
            if (connected)
            {
                regulator.Connected = true;
                DisconnectButton.IsEnabled = true;
                ConnectButton.IsEnabled = false;
                portnameComboBox.IsEnabled = false;
                baudrateComboBox.IsEnabled = false;
                parityComboBox.IsEnabled = false;
                stopbitsComboBox.IsEnabled = false;
                idTextBox.IsEnabled = false;
                ReadAllButton.IsEnabled = true;
                // set visualization and visualization settings
                VisualizationMenu.IsEnabled = true;
                RegistersListView.IsEnabled = true;
                LoadConfMenu.IsEnabled = false;
            }
            else
            {
                DisconnectButton.IsEnabled = false;
                ConnectButton.IsEnabled = true;
                portnameComboBox.IsEnabled = true;
                baudrateComboBox.IsEnabled = true;
                parityComboBox.IsEnabled = true;
                stopbitsComboBox.IsEnabled = true;
                idTextBox.IsEnabled = true;
                ReadAllButton.IsEnabled = false;
                WriteAllButton.IsEnabled = false;
                // read visualization and visualization settings
                VisualizationMenu.IsEnabled = false;
                RegistersListView.IsEnabled = false;
                LoadConfMenu.IsEnabled = true;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Checks the live keyboard state rather than e.Key, so the write happens while Return
            // is held down, whatever key raised the event.
            if (Keyboard.IsKeyDown(Key.Return))
            {
                // The list row index is used as the register address. Selecting row 7 sends the
                // model value at index 7 as one register to address 7, and -1 (no selection)
                // writes nothing.
                int index = RegistersListView.SelectedIndex;
                if (index == -1) {}
                else
                {
                    try
                    {
                        com.WriteRegistersValue(index, regulator.SetpointRValuesFromModelToArray(index, 1));
                    }
                    catch (Exception e1)
                    {
                        MessageBox.Show(e1.Message);
                    }
                }
            }
        }

        private void VisualizationMenu_Click(object sender, RoutedEventArgs e)
        {
            // Создаем новый поток
            Thread visualizationThread = new Thread(new ThreadStart(ThreadStartingPoint));
            // WPF windows need an STA thread, so this must be set before Start.
            visualizationThread.SetApartmentState(ApartmentState.STA);
            // Поток является фоновым, когда главный поток завершается происходит закрытие всех фоновых потоков
            visualizationThread.IsBackground = true;
            // Запуск потока
            visualizationThread.Start();
            // Disabled so this menu cannot start a second visualization thread. comDown(true) on a
            // later connect enables it again.
            VisualizationMenu.IsEnabled = false;
        }

        private void SaveConfMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The path returned by the save dialog is handed straight to the XML serializer,
                // and any exception shows in a message box.
                wwf.SerializeObjectToXml(regulator, wwf.SaveFileDialog()); 
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message);
            }
        }

        private void LoadConfMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                    // The ref call may replace the regulator object, so connection parameters are
                    // reloaded into com and DataContext is reset to rebind the window to the new
                    // instance.
                    wwf.DeserializeXmlToObject(ref regulator, wwf.OpenFileDialog());
                    regulator.LoadParameters(com);
                    this.DataContext = regulator;
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message);
            }
        }
    }
}
