/*
 * Pairs a field's host-facing name, type and system flag, inherited from MetaInfo, with a value
 * fixed at construction.
 */
using Cobra.ErpConnectBL.Interfaces;

namespace BpNTClassInternal
{
    /// <summary>
    /// Ein Feld mit seinem Wert.
    /// </summary>
    internal class FieldValue : MetaInfo, IFieldValue
    {
        private readonly object _Value;

        public FieldValue(FieldInfo Info, object Value) : base(Info)
        {
            _Value = Value;
        }

        public object Value { get { return _Value; } }
    }
}
