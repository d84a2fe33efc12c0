using Cobra.ErpConnectBL.Interfaces;

namespace BpNTClassInternal
{
    /// <summary>
    /// A field for the CRM host: its name and type in the host's terms. The "ID" field is the
    /// system field (the primary key).
    /// </summary>
    internal class MetaInfo : IFieldMetaInformation
    {
        private readonly FieldInfo _Info;

        public MetaInfo(FieldInfo Info)
        {
            _Info = Info;
        }

        public string Name { get { return _Info.Name; } }
        public bool Visible { get { return _Info.Visible; } }
        public bool IsSystem { get { return _Info.Name == "ID"; } }

        public FieldType Type
        {
            get
            {
                switch (_Info.InfoType)
                {
                    case FieldInfo.FieldType.Integer: return FieldType.ebfLong;
                    case FieldInfo.FieldType.Float: return FieldType.ebfDouble;
                    case FieldInfo.FieldType.DateTime: return FieldType.ebfDateTime;
                    case FieldInfo.FieldType.Boolean: return FieldType.ebfBoolean;
                    default: return FieldType.ebfText;
                }
            }
        }
    }
}
