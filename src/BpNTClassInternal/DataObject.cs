using System.Collections.Generic;

namespace BpNTClassInternal
{
    /// <summary>
    /// Eine Datenzeile einer ERP-Antwort. Without the read-ID flag and with "ID" as the first
    /// field, the ID is left out of its values, so value i belongs to field i + 1.
    /// </summary>
    internal class DataObject
    {
        private readonly FieldInfo[] _FieldInfo;
        private readonly object[] _Values;
        private readonly int _Offset;

        public DataObject(FieldInfo[] FieldInfo, bool ReadIDField)
        {
            _FieldInfo = FieldInfo;
            _Offset = (!ReadIDField && FieldInfo.Length > 0 && FieldInfo[0].Name == "ID") ? 1 : 0;
            _Values = new object[FieldInfo.Length - _Offset];
        }

        /// <summary>The ERP function that shows this row, e.g. "[FktEinsehen]||[Vog.3]".</summary>
        public string ROWmDL { get; set; }

        public int FieldCount()
        {
            return _Values.Length;
        }

        public int ToOriginFieldPos(int Pos)
        {
            return Pos + _Offset;
        }

        public FieldInfo ToFieldInfo(int Pos)
        {
            return _FieldInfo[ToOriginFieldPos(Pos)];
        }

        public object this[int Pos]
        {
            get { return _Values[Pos]; }
            set { _Values[Pos] = value; }
        }

        /// <summary>The fields of the values, in their order (all fields when the ID is read).</summary>
        public FieldInfo[] FieldInfo
        {
            get
            {
                List<FieldInfo> Fields = new List<FieldInfo>();
                for (int i = 0; i < FieldCount(); i++)
                    Fields.Add(ToFieldInfo(i));
                return Fields.ToArray();
            }
        }
    }
}
