/*
 * XML-serializable types for the installer's script list: a ScriptCollection root holds a Scripts
 * array of Script elements. Each Script has file, revertFile and elevated attributes and a Params
 * array of name/value pairs.
 */
namespace Sytelix.Client.UWP.Terminal.Installer.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    public class Scripts
    {
        [Serializable]
        [XmlRoot("ScriptCollection")]
        public class ScriptCollection
        {
            [XmlArray("Scripts")]
            [XmlArrayItem("Script")]
            public List<Script> Scripts { get; set; }
        }
        [Serializable]
        public class Script
        {

            /// <summary>
            /// Script run in the forward direction; RevertFile is the one used to undo it.
            /// </summary>
            [XmlAttribute("file")]
            public String File { get; set; }
            [XmlAttribute("revertFile")]
            public String RevertFile { get; set; }
            [XmlAttribute("elevated")]
            public Boolean Elevated { get; set; }
            [XmlArray("Params")]
            [XmlArrayItem("Param")]
            public List<Param> Params { get; set; }
        }
        [Serializable]
        public class Param
        {
            [XmlAttribute("name")]
            public String Name { get; set; }
            [XmlAttribute("value")]
            public String Value { get; set; }
        }
        
    }
}
