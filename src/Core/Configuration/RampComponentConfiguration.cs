/*
 * Turns a component's XML file into a tree of ConfigurationSection objects and back. ReadSection
 * walks the loaded root depth first, building each section's parameters, always as
 * StringConfigurationParameter with their attributes, before its subsections.
 * SaveComponentConfiguration rebuilds the elements through WriteSection, which casts every
 * parameter to StringConfigurationParameter, so the tree it is given must hold only those.
 */
namespace BrariVan.Core.Configuration
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Reads and writes a component's configuration: one XML file a component, named after it, in
    /// the folder that the program's setting ComponentConfigurationFolder names (relative to the
    /// program's folder). Sections are section elements, their parameters parameter elements, and
    /// a parameter's attributes attribute elements, each with a name and a value.
    /// </summary>
    public static class RampComponentConfiguration
    {
        public static ConfigurationSection GetComponentConfiguration(string componentName)
        {
            return ReadSection(XElement.Load(GetFileName(componentName)), string.Empty, null);
        }

        public static void SaveComponentConfiguration(string componentName, ConfigurationSection section)
        {
            WriteSection(section).Save(GetFileName(componentName));
        }

        private static string GetFileName(string componentName)
        {
            string folder = ConfigurationManager.AppSettings["ComponentConfigurationFolder"];
            // With a folder setting of "Configuration" and component "BrariVan.Core.Localization"
            // this gives <program folder>/Configuration/BrariVan.Core.Localization.xml; a missing
            // setting leaves folder null, and Path.Combine then throws.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, componentName + ".xml");
        }

        private static ConfigurationSection ReadSection(XElement element, string path, ConfigurationSection parentSection)
        {
            var section = new ConfigurationSection((string)element.Attribute("name"), path, parentSection);
            foreach (XElement parameterElement in element.Elements("parameter"))
            {
                var parameter = new StringConfigurationParameter((string)parameterElement.Attribute("name"), (string)parameterElement.Attribute("value"), section);
                foreach (XElement attributeElement in parameterElement.Elements("attribute"))
                {
                    parameter.SetAttribute(new ParameterAttribute((string)attributeElement.Attribute("name"), (string)attributeElement.Attribute("value"), parameter));
                }

                // A repeated parameter name keeps the first one's place but takes the later
                // element's value and attributes.
                section.SetParameter(parameter);
            }

            // Subsections get the path down to and including this section: under a root named
            // Languages a subsection's path is "Languages", one below it "Languages/French
            // (France)", while the root's own path stays empty.
            string subsectionPath = path.Length == 0 ? section.Name : path + "/" + section.Name;
            foreach (XElement subsectionElement in element.Elements("section"))
            {
                section.SetSubsection(ReadSection(subsectionElement, subsectionPath, section));
            }

            return section;
        }

        private static XElement WriteSection(ConfigurationSection section)
        {
            // Parameters are written before subsections; a null name or value, which ReadSection
            // gives for a missing attribute, makes XAttribute throw.
            return new XElement(
                "section",
                new XAttribute("name", section.Name),
                section.GetParameters().Select(parameter => new XElement(
                    "parameter",
                    new XAttribute("name", parameter.Name),
                    new XAttribute("value", ((StringConfigurationParameter)parameter).Value),
                    parameter.GetAttributes().Select(attribute => new XElement("attribute", new XAttribute("name", attribute.Name), new XAttribute("value", attribute.Value))))),
                section.GetSubsections().Select(WriteSection));
        }
    }
}
