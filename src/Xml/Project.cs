/*
 * XmlSerializer mapping for reading a project file: the root Project element holds repeated
 * PropertyGroup and ItemGroup elements, each collected into a list, and only the named child
 * elements and attributes are bound while other content is skipped. No namespace is declared, so
 * only elements without an XML namespace match.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SVNLib.Xml
{
    [Serializable]
    public class PropertyGroup
    {
        [XmlElement("TargetFramework")]
        public string TargetFramework { get; set; }

        [XmlElement("AssemblyName")]
        public string AssemblyName { get; set; }

        /// <summary>
        /// Condition is read from the attribute, letting callers tell configuration-specific groups
        /// apart from unconditional ones.
        /// </summary>
        [XmlAttribute("Condition")]
        public string Condition { get; set; }

        [XmlElement("DocumentationFile")]
        public string DocumentationFile { get; set; }

        [XmlElement("OutputPath")]
        public string OutputPath { get; set; }

        [XmlElement("SingleAssemblyName")]
        public string SingleAssemblyName { get; set; }

        [XmlElement("publishUrl")]
        public string PublishUrl { get; set; }
    }

    [Serializable]
    public class ItemGroup
    {
        [XmlElement("ProjectReference")]
        public List<ProjectReference> ProjectReference { get; set; }

        [XmlElement("Reference")]
        public List<Reference> Reference { get; set; }

    }

    [Serializable]
    [XmlRoot(ElementName = "Project")]
    public class ProjectCore
    {
        [XmlElement("PropertyGroup")]
        public List<PropertyGroup> Propertys { get; set; }

        [XmlElement("ItemGroup")]
        public List<ItemGroup> Items { get; set; }

    }

    [Serializable]
    public class ProjectReference
    {
        [XmlAttribute]
        public string Include { get; set; }

    }

    [Serializable]
    public class Reference
    {
        [XmlAttribute]
        public string Include { get; set; }
        /// <summary>
        /// HintPath has no attribute, so it binds to a child element of the same name.
        /// </summary>
        public string HintPath { get; set; }
    }
}
