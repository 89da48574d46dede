namespace BrariVan.Core.Configuration
{
    using System.Collections.Generic;

    /// <summary>
    /// A named setting of a <see cref="ConfigurationSection"/>, with its attributes in the order
    /// they were set.
    /// </summary>
    public abstract class ConfigurationParameter
    {
        private readonly List<ParameterAttribute> attributes = new List<ParameterAttribute>();

        protected ConfigurationParameter(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        /// <returns>The attribute, or null when the parameter has none of that name.</returns>
        public ParameterAttribute GetAttribute(string name)
        {
            return this.attributes.Find(attribute => attribute.Name == name);
        }

        /// <summary>
        /// Adds the attribute, or replaces the one of the same name.
        /// </summary>
        public void SetAttribute(ParameterAttribute attribute)
        {
            NamedItems.Set(this.attributes, attribute, existing => existing.Name == attribute.Name);
        }

        internal IList<ParameterAttribute> GetAttributes()
        {
            return this.attributes.AsReadOnly();
        }
    }
}
