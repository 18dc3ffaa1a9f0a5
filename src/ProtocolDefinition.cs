using System;
using System.Collections.Generic;
using System.Globalization;

namespace Solnevik.AtConfig
{
    /// <summary>
    /// The device protocol as JavaScriptSerializer reads it. Member names are the JSON keys, so
    /// they stay lower-case.
    /// </summary>
    internal sealed class Definition
    {
        public string name { get; set; }
        public int timeout_ms { get; set; }
        /// <summary>
        /// Group names in the order the form shows them.
        /// </summary>
        public List<string> groups { get; set; }
        public List<FieldDefinition> fields { get; set; }
        public List<ActionDefinition> actions { get; set; }
    }

    internal sealed class FieldDefinition
    {
        public string key { get; set; }
        public string label { get; set; }
        public string group { get; set; }
        /// <summary>
        /// "choice" and "int" get a combo and a numeric editor; anything else is text.
        /// </summary>
        public string kind { get; set; }
        public List<ChoiceDefinition> choices { get; set; }
        public int? minimum { get; set; }
        public int? maximum { get; set; }
        public string query { get; set; }
        /// <summary>
        /// The set command, with each {key} standing for that field's value.
        /// </summary>
        public string set_template { get; set; }
        public bool persist { get; set; }
        public bool sensitive { get; set; }
        /// <summary>
        /// The JSON "default", which may be a number or a string.
        /// </summary>
        public object @default { get; set; }

        /// <summary>
        /// The default as invariant text, so 1883 and "1883" both give "1883". A field without a
        /// default gives an empty string.
        /// </summary>
        public string DefaultText
        {
            get { return Convert.ToString(@default, CultureInfo.InvariantCulture) ?? string.Empty; }
        }
    }

    internal sealed class ChoiceDefinition
    {
        public string label { get; set; }
        public string value { get; set; }
    }

    internal sealed class ActionDefinition
    {
        public string key { get; set; }
        public string label { get; set; }
        public string command { get; set; }
        /// <summary>
        /// The question asked before the command is sent; empty means no confirmation.
        /// </summary>
        public string confirm { get; set; }
    }
}
