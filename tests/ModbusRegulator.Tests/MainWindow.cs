namespace ModbusRegulator
{
    // Communication locks MainWindow.locker, which the WPF window sets; the window is not compiled here.
    public class MainWindow
    {
        /// <summary>
        /// Static, so every Communication in the tests shares this lock.
        /// </summary>
        public static object locker = new object();
    }
}
