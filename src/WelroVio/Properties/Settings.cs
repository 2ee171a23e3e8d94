namespace WelroVio.Properties
{
    /// <summary>
    /// The application settings class; every setting lives in config.ini, so it holds none.
    /// </summary>
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
    }
}
