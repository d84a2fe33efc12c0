/*
 * Holds DataObject rows and exposes one read-only property descriptor per field through
 * ITypedList, so a host can list columns and read cells without knowing T. Each descriptor reads
 * its row through the DataObject indexer at its own position, so column i shows value i of every
 * row. The descriptor collection is built once in the constructor and returned whatever
 * listAccessors are passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BpNTClassInternal
{
    /// <summary>
    /// The rows that BpXmlReader reads. Its item properties are the fields of a row, so that a
    /// host can show the columns of a DataObject without knowing the type.
    /// </summary>
    internal class TypedList<T> : List<T>, ITypedList where T : DataObject
    {
        private readonly PropertyDescriptorCollection _Properties;

        /// <summary>
        /// Fields must be in the order of the rows' values. When a DataObject leaves out the ID,
        /// its value 0 belongs to its second field, so its FieldInfo array is the one that lines
        /// up.
        /// </summary>
        public TypedList(FieldInfo[] Fields)
        {
            PropertyDescriptor[] Properties = new PropertyDescriptor[Fields.Length];
            for (int i = 0; i < Fields.Length; i++)
                Properties[i] = new FieldDescriptor(Fields[i], i);
            _Properties = new PropertyDescriptorCollection(Properties);
        }

        public string GetListName(PropertyDescriptor[] listAccessors)
        {
            return typeof(T).Name;
        }

        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            return _Properties;
        }

        /// <summary>Value Pos of a row, named and typed by its field.</summary>
        private class FieldDescriptor : PropertyDescriptor
        {
            private readonly FieldInfo _Field;
            private readonly int _Pos;

            /// <summary>
            /// The field name is the property name, used for lookup by name; the caption becomes
            /// the DisplayName below.
            /// </summary>
            public FieldDescriptor(FieldInfo Field, int Pos) : base(Field.Name, null)
            {
                _Field = Field;
                _Pos = Pos;
            }

            public override string DisplayName { get { return _Field.Caption; } }
            public override Type ComponentType { get { return typeof(T); } }
            public override bool IsReadOnly { get { return true; } }

            public override Type PropertyType
            {
                get
                {
                    switch (_Field.InfoType)
                    {
                        case FieldInfo.FieldType.Integer: return typeof(int);
                        case FieldInfo.FieldType.Float: return typeof(float);
                        case FieldInfo.FieldType.DateTime: return typeof(DateTime);
                        case FieldInfo.FieldType.Boolean: return typeof(bool);
                        default: return typeof(string);
                    }
                }
            }

            public override object GetValue(object component)
            {
                // The stored object is returned as it is, so its runtime type depends on what was
                // put into the row, not on PropertyType.
                return ((T)component)[_Pos];
            }

            public override bool CanResetValue(object component) { return false; }
            public override void ResetValue(object component) { }
            /// <summary>
            /// Rows cannot be changed through a column, which matches IsReadOnly and CanResetValue.
            /// </summary>
            public override void SetValue(object component, object value) { throw new NotSupportedException(); }
            public override bool ShouldSerializeValue(object component) { return false; }
        }
    }
}
