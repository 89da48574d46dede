namespace BrariVan.Core.Configuration
{
    /// <summary>
    /// A named value that a <see cref="ConfigurationParameter"/> carries beside its own value.
    /// </summary>
    public class ParameterAttribute
    {
        /// <param name="parameter">The parameter the attribute is made for; it belongs to whichever
        /// parameter it is set on.</param>
        public ParameterAttribute(string name, string value, ConfigurationParameter parameter)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public string Value { get; set; }
    }
}
