using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace ModbusRegulator
{
    /// <summary>
    /// Interaction logic for VisualizationWindow.xaml
    /// </summary>
    public partial class VisualizationWindow : Window
    {
        #region Properties
        Measurement measurement;
        private Communication com { get; set; }
        private Device regulator { get; set; }
        private WorkWithFiles wwf { get; set; }
        CancellationTokenSource cancellationTokenSource;
        CancellationToken cancellationToken;
        #endregion

        /// <summary>
        /// Initialize the window for periodic measurement.
        /// </summary>
        /// <param name="com">Comunication settings</param>
        /// <param name="wwf">Access to work with files</param>
        /// <param name="regulator">Regulator object</param>
        public VisualizationWindow(Communication com, WorkWithFiles wwf, Device regulator)
        {
            measurement = new Measurement();
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = new CancellationToken();

            // DataContext is set before InitializeComponent so the bindings find the Measurement
            // when the XAML loads.
            DataContext = measurement;
            InitializeComponent();

            this.com = com;
            this.wwf = wwf;
            this.regulator = regulator;
        }
        /// <summary>
        /// Set periodic loop.
        /// </summary>
        /// <param name="onTick">Work, which is done on every tick</param>
        /// <param name="dueTime">First start after</param>
        /// <param name="interval">Interval between ticks</param>
        /// <param name="token">Stopper</param>
        /// <returns></returns>
        private static async Task RunPeriodicAsync(Action onTick, TimeSpan dueTime, TimeSpan interval, CancellationToken token)
        {
            // Initial wait time before we begin the periodic loop.
            if (dueTime > TimeSpan.Zero)
                await Task.Delay(dueTime, token);

            // Repeat this loop until cancelled.
            while (!token.IsCancellationRequested)
            {
                // Call our onTick function.
                if (onTick != null)
                    onTick();

                // Wait to repeat again.
                if (interval > TimeSpan.Zero)
                    await Task.Delay(interval, token);
            }
        }
        /// <summary>
        /// Initialize periodic loop.
        /// </summary>
        private void InitializePeriodicMeasurement()
        {
            // A cancelled CancellationTokenSource cannot be reset, so each run gets a new one.
            // Stop and close cancel whichever one is current.
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
            TimeSpan dueTime = TimeSpan.FromSeconds(0);
            // The 41 ms pause follows each finished tick, so the real period is 41 ms plus the
            // read time.
            TimeSpan interval = TimeSpan.FromMilliseconds(41);
            // Each run starts with an empty list and a new zero point for Time.
            this.measurement.MeasurementValues.Clear();
            this.measurement.StartTime = DateTime.Now;
            // This is started from the UI thread, so each continuation after Task.Delay resumes
            // there. That lets OnTick touch controls and bound collections directly.
            RunPeriodicAsync(OnTick, dueTime, interval, cancellationToken);
        }
        /// <summary>
        /// Method, which is proceed every tick in traver.
        /// </summary>
        private void OnTick()
        {
            // ActualTime is taken before the read, so Time marks the start of the tick.
            measurement.ActualTime = DateTime.Now;
            try
            {
                // Reads registers 0 to 5. Register 37 lies outside this block, so
                // GlobalDecimalPoint keeps its loaded value.
                regulator.RValuesFromArrayToModel(com.ReadRegistersValue(0, 6), 0);
                measurement.AddMeasurementValue(regulator.RValuesFromModelToArray(0, 6, false));
            }
            catch
            {
                // A failed tick is retried once before the run stops.
                try
                {
                    regulator.RValuesFromArrayToModel(com.ReadRegistersValue(0, 6), 0);
                    measurement.AddMeasurementValue(regulator.RValuesFromModelToArray(0, 6, false));
                }
                catch (Exception ez)
                {
                    // Stops further ticks and re-enables Run and Save.
                    cancellationTokenSource.Cancel(false);
                    MessageBox.Show(ez.Message);
                    measurement.Measured = false;
                    measurementDown(measurement.Measured);
                }
            }
        }
        /// <summary>
        /// Reset values and start period method
        /// </summary>
        private void RunMeasurementButton_Click(object sender, RoutedEventArgs e)
        {
            InitializePeriodicMeasurement();
            this.measurement.Measured = true;
            this.measurementDown(this.measurement.Measured);
        }
        /// <summary>
        /// Stop period Method
        /// </summary>
        private void StopMeasurementButton_Click(object sender, RoutedEventArgs e)
        {
            cancellationTokenSource.Cancel(false);
            this.measurement.Measured = false;

            this.measurementDown(this.measurement.Measured);


        }
        /// <summary>
        /// Save measurements into xml filenamme
        /// </summary>
        private void SaveMeasurementButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                wwf.SerializeObjectToXml(this.measurement.MeasurementValues, wwf.SaveFileDialog());
            }
            catch (Exception ez)
            {
                MessageBox.Show(ez.Message);
            }
        }
        /// <summary>
        /// Close window and stop cancel token
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Cancels the loop so ticks stop reading once the window is gone.
            cancellationTokenSource.Cancel(false);
        }
        /// <summary>
        /// Setting up button status when is window low or up.
        /// </summary>
        /// <param name="measured">True, when processing maeasurement</param>
        private void measurementDown(bool measured)
        {
            // Save is enabled only while no run is active, so the list is never saved while ticks
            // are still appending to it.
            if (measured)
            {
                this.StopMeasurementButton.IsEnabled = true;
                this.RunMeasurementButton.IsEnabled = false;
                this.SaveMeasurementButton.IsEnabled = false;

            }
            else
            {
                this.SaveMeasurementButton.IsEnabled = true;
                this.RunMeasurementButton.IsEnabled = true;
                this.StopMeasurementButton.IsEnabled = false;

            }
        }
    }
}
