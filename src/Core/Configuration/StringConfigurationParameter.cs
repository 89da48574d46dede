namespace BrariVan.Core.Configuration
{
    /// <summary>
    /// A configuration parameter whose value is a string.
    /// </summary>
    public class StringConfigurationParameter : ConfigurationParameter
    {
        /// <param name="section">The section the parameter is made for; it belongs to whichever
        /// section it is set on.</param>
        public StringConfigurationParameter(string name, string value, ConfigurationSection section)
            : base(name)
        {
            this.Value = value;
        }

        public string Value { get; set; }
    }
}
