namespace ModbusRegulator
{
    /// <summary>
    /// App
    /// </summary>
    public class App : System.Windows.Application
    {
    }
}
