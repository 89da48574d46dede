namespace BrariVan.Core.DataAccess
{
    using System.Configuration;

    /// <summary>
    /// Entry point to the product's data access settings.
    /// </summary>
    public static class DataAccess
    {
        public static DataAccessConfigurationManager ConfigurationManager { get; } = new DataAccessConfigurationManager();
    }

    public class DataAccessConfigurationManager
    {
        public ConnectionInformationConfiguration ConnectionInformationConfiguration { get; } = new ConnectionInformationConfiguration();
    }

    /// <summary>
    /// The product's databases, each read from the connection string of its name in the program's
    /// configuration file.
    /// </summary>
    public class ConnectionInformationConfiguration
    {
        public ConnectionStringSettings Search
        {
            get { return System.Configuration.ConfigurationManager.ConnectionStrings["Search"]; }
        }
    }
}
