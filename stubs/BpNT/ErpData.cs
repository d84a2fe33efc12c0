// Stand-in for the ERP's COM server: its data, loaded once per process from BpNT.xml beside the
// exe and shared by every Application object. Changes stay in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BpNT
{
    internal class ErpMandant
    {
        public string Name, Key, User, Password;
        public List<ErpTable> Tables = new List<ErpTable>();

        private static List<ErpMandant> _all;

        /// <summary>All mandants of BpNT.xml, read on the first use.</summary>
        public static List<ErpMandant> All
        {
            get
            {
                if (_all == null)
                    _all = Load(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ErpMandant).Assembly.CodeBase).LocalPath), "BpNT.xml"));
                return _all;
            }
        }

        private static List<ErpMandant> Load(string file)
        {
            List<ErpMandant> result = new List<ErpMandant>();
            foreach (XElement m in XDocument.Load(file).Root.Elements("Mandant"))
            {
                ErpMandant mandant = new ErpMandant { Name = (string)m.Attribute("Name"), Key = (string)m.Attribute("Key"),
                    User = (string)m.Attribute("User"), Password = (string)m.Attribute("Password") };
                foreach (XElement t in m.Elements("Table"))
                {
                    ErpTable table = new ErpTable { Name = (string)t.Attribute("Name"), Prefix = (string)t.Attribute("Prefix") };
                    foreach (XElement f in t.Elements("Field"))
                        table.Fields.Add(new ErpField { Name = (string)f.Attribute("Name"), Caption = (string)f.Attribute("Caption"),
                            Type = (string)f.Attribute("Type"), Visible = (string)f.Attribute("Visible") != "Nein" });
                    foreach (XElement r in t.Elements("Record"))
                        table.Records.Add(table.ReadRecord(r, null));
                    mandant.Tables.Add(table);
                }
                result.Add(mandant);
            }
            return result;
        }

        public ErpTable Table(string name)
        {
            return Tables.FirstOrDefault(t => t.Name == name);
        }
    }

    internal class ErpField
    {
        public string Name, Caption, Type;
        public bool Visible;

        /// <summary>Contact fields belong to the contact; every other field is its address's.</summary>
        public bool IsContactField
        {
            get { return Name.StartsWith("Ans.Asp.", StringComparison.Ordinal) || Name == "LtzAend" || Name == "ID"; }
        }

        /// <summary>The value in this field's type; text is read in the given culture, Ja/Nein as booleans.</summary>
        public object Convert(object value, IFormatProvider culture)
        {
            if (value == null || (value is string && (string)value == "" && Type != "String"))
                return Default();
            switch (Type)
            {
                case "Integer": return System.Convert.ToInt32(value, culture);
                case "Float": return System.Convert.ToDouble(value, culture);
                case "DateTime": return System.Convert.ToDateTime(value, culture);
                case "Boolean":
                    if (value is string)
                        return (string)value == "Ja" || string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase);
                    return System.Convert.ToBoolean(value, culture);
                default: return System.Convert.ToString(value, culture);
            }
        }

        public object Default()
        {
            switch (Type)
            {
                case "Integer": return 0;
                case "Float": return 0.0;
                case "DateTime": return DateTime.MinValue;
                case "Boolean": return false;
                default: return "";
            }
        }

        /// <summary>A value as the ERP shows it: current culture, booleans as Ja/Nein.</summary>
        public static string Format(object value)
        {
            if (value is bool)
                return (bool)value ? "Ja" : "Nein";
            if (value is DateTime && (DateTime)value == DateTime.MinValue)
                return "";
            return System.Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }

    internal class ErpRecord
    {
        public string Id;
        public ErpRecord Address;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public List<ErpRecord> Contacts = new List<ErpRecord>();
    }

    internal class ErpTable
    {
        public string Name, Prefix;
        public List<ErpField> Fields = new List<ErpField>();
        public List<ErpRecord> Records = new List<ErpRecord>();

        public bool IsAddresses { get { return Prefix == "Adr"; } }

        public ErpField Field(string name)
        {
            ErpField field = Fields.FirstOrDefault(f => f.Name == name);
            if (field == null)
                throw new ArgumentException("Das Feld '" + name + "' gibt es in der Tabelle " + Name + " nicht.");
            return field;
        }

        public ErpRecord ReadRecord(XElement r, ErpRecord address)
        {
            ErpRecord record = new ErpRecord { Id = (string)r.Attribute("ID"), Address = address };
            foreach (XAttribute a in r.Attributes())
                if (a.Name.LocalName != "ID")
                    record.Values[a.Name.LocalName] = Field(a.Name.LocalName).Convert(a.Value, CultureInfo.InvariantCulture);
            foreach (XElement c in r.Elements("Record"))
                record.Contacts.Add(ReadRecord(c, record));
            return record;
        }

        /// <summary>A field of a record; on a contact only its own fields are its, the others its address's.</summary>
        public object Value(ErpRecord record, ErpField field)
        {
            if (field.Name == "ID")
                return record.Id;
            if (record.Address != null && !field.IsContactField)
                record = record.Address;
            object value;
            return record.Values.TryGetValue(field.Name, out value) ? value : field.Default();
        }

        /// <summary>A record or contact by its ID, or null.</summary>
        public ErpRecord Find(string id)
        {
            foreach (ErpRecord record in Records)
            {
                if (record.Id == id)
                    return record;
                ErpRecord contact = record.Contacts.FirstOrDefault(c => c.Id == id);
                if (contact != null)
                    return contact;
            }
            return null;
        }

        /// <summary>The number part of an ID: "Adr.5.0" gives 5, "Adr.5.0.2" with position 3 gives 2.</summary>
        public static int Number(string id, int position)
        {
            string[] parts = id.Split('.');
            int n;
            return parts.Length > position && int.TryParse(parts[position], out n) ? n : -1;
        }

        /// <summary>The ID of the next new record: "Adr.n.0" for addresses, "Prefix.n" otherwise.</summary>
        public string NewId()
        {
            int n = Records.Count == 0 ? 1 : Records.Max(r => Number(r.Id, 1)) + 1;
            return IsAddresses ? Prefix + "." + n + ".0" : Prefix + "." + n;
        }
    }
}
