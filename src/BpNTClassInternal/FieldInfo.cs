namespace BpNTClassInternal
{
    /// <summary>
    /// Beschreibung eines Datenfelds aus der Definition einer ERP-Antwort.
    /// </summary>
    internal class FieldInfo
    {
        public enum FieldType { String, Integer, Float, DateTime, Boolean }

        public string Name { get; set; }
        public string Caption { get; set; }
        public FieldType InfoType { get; set; }
        public bool Visible { get; set; }

        /// <summary>
        /// The type text of the answer ("String", "Integer", "Float", "DateTime", "Boolean"); any
        /// other text reads as String.
        /// </summary>
        public FieldType StringToType(string Value)
        {
            switch (Value)
            {
                case "Integer": return FieldType.Integer;
                case "Float": return FieldType.Float;
                case "DateTime": return FieldType.DateTime;
                case "Boolean": return FieldType.Boolean;
                default: return FieldType.String;
            }
        }

        /// <summary>
        /// Same rule as the Boolean values of BpXmlReader: empty or "Nein" is false, any other text
        /// true.
        /// </summary>
        public bool StringToBool(string Value)
        {
            return !(string.IsNullOrEmpty(Value) || Value == "Nein");
        }
    }
}
