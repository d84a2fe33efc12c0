using System.Collections.Generic;
using System.Linq;
using Cobra.ErpConnectBL.Interfaces;

namespace Example
{
    /// <summary>A field value as the host hands it to the plug-in, typed from the plug-in's meta fields.</summary>
    public class HostValue : IFieldValue
    {
        public HostValue(string name, FieldType type, bool isSystem, object value)
        {
            Name = name;
            Type = type;
            IsSystem = isSystem;
            Value = value;
        }

        public string Name { get; private set; }
        public FieldType Type { get; private set; }
        public bool IsSystem { get; private set; }
        public object Value { get; private set; }

        /// <summary>"Field=Value;Field=Value", each typed by the meta field of that name (text when there is none).</summary>
        public static IFieldValue[] Parse(string text, IEnumerable<IFieldMetaInformation> meta)
        {
            List<IFieldValue> values = new List<IFieldValue>();
            foreach (string pair in text.Split(';').Select(p => p.Trim()).Where(p => p != ""))
            {
                string name = pair.Substring(0, pair.IndexOf('='));
                IFieldMetaInformation field = meta.FirstOrDefault(m => m.Name == name);
                values.Add(new HostValue(name, field == null ? FieldType.ebfText : field.Type, field != null && field.IsSystem, pair.Substring(name.Length + 1)));
            }
            return values.ToArray();
        }
    }
}
