// Stand-in for the ERP's COM server: datasets, their fields and the duplicate search, over the
// in-memory data of ErpData.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BpNT
{
    /// <summary>
    /// One record, or the template of its level when record is null. On the contact level
    /// (Adr.n.0.m) address is the contact's address, or null for a new address.
    /// </summary>
    public class AutoDataSet : IAutoDataSet8
    {
        private readonly ErpTable _table;
        private readonly bool _contact;
        private ErpRecord _record;
        private ErpRecord _address;
        private Dictionary<string, object> _pending;
        private bool _new;

        internal AutoDataSet(ErpTable table, ErpRecord record, bool contact, ErpRecord address)
        {
            _table = table;
            _record = record;
            _contact = contact;
            _address = address;
        }

        internal ErpTable Table { get { return _table; } }

        public string Name { get { return _table.Name; } }

        public AutoFields Fields { get { return new AutoFields(this); } }

        public string IDString()
        {
            if (_record != null && !_new)
                return _record.Id;
            if (_contact)
                return (_address != null ? _address.Id : _table.Prefix + ".0.0") + ".0";
            return _table.IsAddresses ? _table.Prefix + ".0.0" : _table.Prefix + ".0";
        }

        public string GetInfoString()
        {
            return "Tabelle " + Name + ", ID " + IDString();
        }

        public void Append()
        {
            _pending = new Dictionary<string, object>();
            _new = true;
        }

        public void Edit()
        {
            if (_record == null)
            {
                Append();
                return;
            }
            _pending = new Dictionary<string, object>();
            _new = false;
        }

        public void Cancel()
        {
            _pending = null;
            _new = false;
        }

        public void SetupLtzAendDat(DateTime value)
        {
            Write(_table.Field("LtzAend"), value);
        }

        /// <summary>Gives a new address the number, or with none the highest AdrNr + 1 (10000 in an empty table).</summary>
        public string SetupNr(string number)
        {
            if (string.IsNullOrEmpty(number))
            {
                ErpField adrNr = _table.Field("AdrNr");
                int n, highest = 9999;
                foreach (ErpRecord address in _table.Records)
                    if (int.TryParse(ErpField.Format(_table.Value(address, adrNr)), out n) && n > highest)
                        highest = n;
                number = (highest + 1).ToString(CultureInfo.InvariantCulture);
            }
            Write(_table.Field("AdrNr"), number);
            return number;
        }

        /// <summary>Commits the pending change and stays on the posted record.</summary>
        public void Post()
        {
            if (_pending == null)
                throw new InvalidOperationException(GetInfoString() + ": Post ohne Append oder Edit.");
            ErpRecord address = _contact ? (_new ? _address : _record.Address) : (_new ? null : _record);
            object nr;
            if (_table.IsAddresses && _pending.TryGetValue("AdrNr", out nr) && (string)nr != ""
                && _table.Records.Any(r => r != address && ErpField.Format(_table.Value(r, _table.Field("AdrNr"))) == (string)nr))
                throw new InvalidOperationException("Die Adressnummer " + nr + " ist bereits vergeben.");

            bool newAddress = address == null;
            if (newAddress)
            {
                address = new ErpRecord { Id = _table.NewId() };
                _table.Records.Add(address);
            }
            ErpRecord record = address;
            if (_contact)
            {
                record = _new ? null : _record;
                if (record == null)
                {
                    int m = address.Contacts.Count == 0 ? 1 : address.Contacts.Max(c => ErpTable.Number(c.Id, 3)) + 1;
                    record = new ErpRecord { Id = address.Id + "." + m, Address = address };
                    address.Contacts.Add(record);
                }
                if (newAddress && _pending.ContainsKey("LtzAend"))
                    address.Values["LtzAend"] = _pending["LtzAend"];
            }
            foreach (KeyValuePair<string, object> change in _pending)
                (_contact && !_table.Field(change.Key).IsContactField ? address : record).Values[change.Key] = change.Value;
            _record = record;
            _address = record.Address;
            Cancel();
        }

        /// <summary>The pending value of a field, else the current one.</summary>
        internal object Current(ErpField field)
        {
            object value;
            if (_pending != null && _pending.TryGetValue(field.Name, out value))
                return value;
            if (field.Name == "ID")
                return IDString();
            ErpRecord source = _record != null && !_new ? _record : null;
            if (source == null && _contact && !field.IsContactField)
                source = _address;
            return source == null ? field.Default() : _table.Value(source, field);
        }

        internal void Write(ErpField field, object value)
        {
            if (_pending == null)
                throw new InvalidOperationException(GetInfoString() + ": Feld " + field.Name + " ist nicht im Bearbeitungsmodus.");
            _pending[field.Name] = field.Convert(value, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The ID of another record of the same level (addresses, or the contacts of the same
        /// address) whose values equal every field written since Append/Edit, LtzAend aside.
        /// </summary>
        internal string FindEqual()
        {
            if (_pending == null)
                return null;
            List<string> written = _pending.Keys.Where(k => k != "LtzAend").ToList();
            if (written.Count == 0)
                return null;
            IEnumerable<ErpRecord> others = _contact ? (_address == null ? new List<ErpRecord>() : _address.Contacts) : _table.Records;
            ErpRecord own = _new ? null : _record;
            ErpRecord found = others.FirstOrDefault(r => r != own && written.All(k => Equals(_table.Value(r, _table.Field(k)), _pending[k])));
            return found == null ? null : found.Id;
        }
    }

    public class AutoFields
    {
        private readonly AutoDataSet _dataSet;

        internal AutoFields(AutoDataSet dataSet)
        {
            _dataSet = dataSet;
        }

        public IAutoField2 this[string name]
        {
            get { return new AutoField(_dataSet, _dataSet.Table.Field(name)); }
        }
    }

    internal class AutoField : IAutoField2
    {
        private readonly AutoDataSet _dataSet;
        private readonly ErpField _field;

        public AutoField(AutoDataSet dataSet, ErpField field)
        {
            _dataSet = dataSet;
            _field = field;
        }

        public string Text
        {
            get { return ErpField.Format(_dataSet.Current(_field)); }
            set { _dataSet.Write(_field, value); }
        }

        public bool AsBoolean
        {
            get { return Convert.ToBoolean(_dataSet.Current(_field)); }
            set { _dataSet.Write(_field, value); }
        }

        public int AsInteger
        {
            get { return Convert.ToInt32(_dataSet.Current(_field)); }
            set { _dataSet.Write(_field, value); }
        }

        public double AsFloat
        {
            get { return Convert.ToDouble(_dataSet.Current(_field)); }
            set { _dataSet.Write(_field, value); }
        }

        public DateTime AsDateTime
        {
            get { return Convert.ToDateTime(_dataSet.Current(_field)); }
            set { _dataSet.Write(_field, value); }
        }
    }

    public class AutoDataSetInfos
    {
        private readonly ErpMandant _mandant;

        internal AutoDataSetInfos(ErpMandant mandant)
        {
            _mandant = mandant;
        }

        public AutoDataSetInfo this[string name]
        {
            get
            {
                ErpTable table = _mandant.Table(name);
                if (table == null)
                    throw new ArgumentException("Die Tabelle '" + name + "' gibt es nicht.");
                return new AutoDataSetInfo(table);
            }
        }
    }

    public class AutoDataSetInfo
    {
        private readonly ErpTable _table;

        internal AutoDataSetInfo(ErpTable table)
        {
            _table = table;
        }

        /// <summary>A dataset on the table's first record, or on its template when it is empty.</summary>
        public AutoDataSet CreateDataSet()
        {
            return new AutoDataSet(_table, _table.Records.FirstOrDefault(), false, null);
        }

        public AutoDataSet CreateDataSetEx()
        {
            return CreateDataSet();
        }
    }

    /// <summary>The ERP's duplicate search (SpecialObjects.ADD_modify).</summary>
    public class AutoSpecialHidden
    {
        public bool FindWithModifyFields(AutoDataSet dataSet, int mode, ref string id)
        {
            string found = dataSet.FindEqual();
            if (found == null)
                return false;
            id = found;
            return true;
        }
    }
}
