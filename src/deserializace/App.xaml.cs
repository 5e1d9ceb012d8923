namespace deserializace
{
    /// <summary>
    /// Application entry.
    /// </summary>
    public partial class App : System.Windows.Application
    {
    }
}
