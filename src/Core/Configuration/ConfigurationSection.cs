namespace BrariVan.Core.Configuration
{
    using System.Collections.Generic;

    /// <summary>
    /// A named group of parameters and subsections in a component's configuration.
    /// </summary>
    public class ConfigurationSection
    {
        private readonly List<ConfigurationSection> subsections = new List<ConfigurationSection>();

        private readonly List<ConfigurationParameter> parameters = new List<ConfigurationParameter>();

        /// <param name="path">Where the section stands: the names of the sections above it, from
        /// the component's root, joined by '/'.</param>
        public ConfigurationSection(string name, string path, ConfigurationSection parentSection)
        {
            this.Name = name;
            this.Path = path;
            this.ParentSection = parentSection;
        }

        public string Name { get; }

        public string Path { get; }

        public ConfigurationSection ParentSection { get; private set; }

        /// <returns>The subsection, or null when there is none of that name.</returns>
        public ConfigurationSection GetSubsection(string name)
        {
            return this.subsections.Find(subsection => subsection.Name == name);
        }

        public IList<ConfigurationSection> GetSubsections()
        {
            return this.subsections.AsReadOnly();
        }

        /// <summary>
        /// Adds the subsection, or replaces the one of the same name.
        /// </summary>
        public void SetSubsection(ConfigurationSection subsection)
        {
            subsection.ParentSection = this;
            NamedItems.Set(this.subsections, subsection, existing => existing.Name == subsection.Name);
        }

        /// <returns>The parameter, or null when there is none of that name.</returns>
        public ConfigurationParameter GetParameter(string name)
        {
            return this.parameters.Find(parameter => parameter.Name == name);
        }

        /// <summary>
        /// Adds the parameter, or replaces the one of the same name.
        /// </summary>
        public void SetParameter(ConfigurationParameter parameter)
        {
            NamedItems.Set(this.parameters, parameter, existing => existing.Name == parameter.Name);
        }

        internal IList<ConfigurationParameter> GetParameters()
        {
            return this.parameters.AsReadOnly();
        }
    }
}
