/*
 * Builds the address export queries, runs them against the ERP's COM application through BpApp and
 * hands the answer to the CRM one row at a time. An Open overload stores a time filter and a
 * status filter in Options. Open(recordFields) then picks one of four query templates and fills
 * its placeholders with the configuration, the field list, the time range or the status codes. It
 * keeps the result in cAdrmDL and fetches the first answer with "First". Each Next passes cAdrmDL
 * to Row, which asks for "Next" after the first call and parses every answer into the shared
 * XmlImport reader; a null row ends the read. Sub-records, key and time-stamp fields, login,
 * company binding, supported features and the configuration text are handled here as well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;

using BpNT;
using BpNTClassInternal;
using System.ComponentModel;

using Cobra.ErpConnectBL.Interfaces;
using Cobra.ErpConnectBL.Configuration;

namespace BpNTClass
{
    public partial class BpNTConnector
    {
        /// <summary>
        /// Runs a query for the first answer: the {0} in mDL becomes "First", and the answer
        /// replaces XmlImport. Returns true only when GetData threw nothing and the reader reports
        /// no error. XmlImport holds a reader in both failure cases; if GetData failed, that reader
        /// is built on the query text itself.
        /// </summary>
        private bool PrepareImport(string mDL)
        {
            bool bBack = false;
            bool error = false;
            XmlImport = null;

            //EmptyRecord cCobraConfig = No Record requested 
            mDL = String.Format(mDL, cFirst);
            // Before Login, BpApp(false) returns null, so this call throws and is recorded as a
            // failed GetData.
            try
            {
                mDL = BpApp(false).GetData(mDL);
            }
            catch (Exception ex)
            {
                // The failure is only recorded here; the reader below is still created and the
                // flag decides the result.
                error = true;
                DebugOutput.writeln.Error("Die Funktion \"PrepareImport\" hat bei GetData einen Fehler verursacht.", ex);
            }

            // For Export
            XmlImport = new cobraXmlReader(mDL, true);
            if (XmlImport != null)
            {
                if (!XmlImport.Error && !error)
                    bBack = true;
            }

            return bBack;
        }

        /// <summary>
        /// Returns the values of the current row of the open read, or null once the read ends.
        /// aFirstRow is the caller's flag. When it is set, the query goes through PrepareImport
        /// with "First" and the flag is cleared. Otherwise the {0} in mDL becomes "Next" and the
        /// answer is read into the existing XmlImport. A GetData error, a null or empty answer, or
        /// any other exception on that path yields null, which Next treats as the end of the read.
        /// </summary>
        private FieldValue[] Row(string mDL, ref bool aFirstRow)
        {
            if (aFirstRow)
            {
                DebugOutput.writeln.Prog("First Row in Fk \"Row\" " + mDL);
                // A failed first query, or one whose answer holds no row, ends the read.
                if (!PrepareImport(mDL) || XmlImport.DataProvider.Count == 0)
                    return null;
                // Cleared only after the first query succeeded and returned at least one row; on a
                // null return the flag stays set.
                aFirstRow = false;
            }
            else
            {
                try
                {
                    //EmptyRecord Igone
                    string tmpStr = String.Format(mDL, cNext);
                    DebugOutput.writeln.Prog("Row "+tmpStr);
                    try
                    {
                        tmpStr = BpApp(false).GetData(tmpStr);
                    }
                    catch (Exception ex)
                    {
                        DebugOutput.writeln.Error("Funktion Row hat beim holen der Daten für '" + mDL + "' einen Fehler geworfen.\r\nRow(string mDL(" + mDL + "),ref bool aFirstRow(" + aFirstRow.ToString() + "))", ex);
                        return null;
                    }
                    // Null and empty answers are turned into exceptions, so the catch below maps
                    // them to null, the end of the read.
                    if (tmpStr == null)
                        throw new Exception();
                    if (tmpStr == "")
                        throw new Exception();

                    // The new answer goes into the reader that PrepareImport created, and the
                    // ValueList returned below is read from that same reader.
                    XmlImport.ReadDataSet(tmpStr);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            return XmlImport.ValueList.ToArray();
        }

        /// <summary>
        /// Fetches the sub-records of one main record. The first field marked IsSystem supplies the
        /// key, which fills the "#Modify#" slot of cSubAdressen. The main record's field names are
        /// appended as the column list, and the configuration fills "#ModifyConfig#". Each returned
        /// data object becomes one array of FieldValues, with each FieldInfo copied and paired by
        /// position with the object's value. Without any IsSystem field, the main record itself
        /// comes back as the only element.
        /// </summary>
        private IFieldValue[][] CurrentSubRecords(IFieldValue[] mainrecordValues)
        {
            string mDL;
            List<IFieldValue[]> result = null;

            XmlSubRecordImport = null;
            foreach (IFieldValue Value in mainrecordValues)
            {
                if (Value.IsSystem)
                {
                    mDL = cSubAdressen;

                    // The field list "|[a,b,...]" goes after the template's last bracket, so the
                    // sub-record query names the same columns as the main record.
                    mDL = mDL + BuildFieldList(mainrecordValues);
                    // Only the exact "#Modify#" token matches, because the other placeholders
                    // continue "#Modify" with letters instead of "#". "#ModifyConfig#" is
                    // therefore left in place for BuildConfigQuerry.
                    mDL = mDL.Replace(cModify, Value.Value.ToString());
                    mDL = BuildConfigQuerry(mDL);
                    DebugOutput.writeln.Prog("CurrentSubRecords After BuildConfigQuerry " + mDL);
                    // If GetData fails, mDL still holds the query text, and that text is what the
                    // reader below receives.
                    try
                    {
                        mDL = BpApp(false).GetData(mDL);
                    }
                    catch (Exception ex)
                    {
                        DebugOutput.writeln.Error("Die Funktion CurrentSubrecords(IFieldValue[] mainrecordValues) hat beim Holen der Daten einen Fehler verursacht.\r\ndie Abfrage: '"+mDL+"' konnte nicht erfolgreich ausgeführt werden.", ex);
                    }
                    XmlSubRecordImport = new BpXmlReader(mDL, false, true, "");
                    XmlSubRecordImport.ReadDataSet(mDL);

                    result = new List<IFieldValue[]>();

                    int k = 0;
                    foreach (BpNTClassInternal.DataObject dataObj in XmlSubRecordImport.DataProvider)
                    {
                        List<IFieldValue> Properties = new List<IFieldValue>();
                        // k restarts at 0 for each data object, so the field info at position k
                        // pairs with dataObj[k].
                        k = 0;
                        foreach (BpNTClassInternal.FieldInfo fInf in dataObj.FieldInfo)
                        {
                            // Each FieldValue gets its own FieldInfo carrying Caption, Visible,
                            // InfoType and Name from the reader's entry.
                            BpNTClassInternal.FieldInfo copyfInf = new BpNTClassInternal.FieldInfo();
                            copyfInf.Caption = fInf.Caption;
                            copyfInf.Visible = fInf.Visible;
                            copyfInf.InfoType = fInf.InfoType;
                            copyfInf.Name = fInf.Name;
                            FieldValue fVal = new FieldValue(copyfInf, dataObj[k]);
                            k++;
                            Properties.Add(fVal);
                        }
                        result.Add(Properties.ToArray());
                    }
                    DebugOutput.writeln.Prog("CurrentSubrecords Count: " + result.Count);
                    // Returns at the first IsSystem field; a later IsSystem field in the same
                    // record is not looked at.
                    return result.ToArray();
                }
            }
            if (result != null)
                return result.ToArray();

            // Example: a main record without an IsSystem field yields an array of length 1 that
            // holds mainrecordValues.
            result = new List<IFieldValue[]>();
            result.Add(mainrecordValues);
            return result.ToArray();
        }

        /// <summary>
        /// Joins the field names with commas and wraps them as "|[...]", ready to be appended to a
        /// query. Example: fields Name and Ort give "|[Name,Ort]", and no fields give "|[]".
        /// </summary>
        private string BuildFieldList(System.Collections.Generic.IEnumerable<IFieldMetaInformation> recordFields)
        {
            string names = "";

            foreach (IFieldMetaInformation fld in recordFields)
            {
                if (names == "")
                {
                    names = fld.Name;
                }
                else
                {
                    names = names + "," + fld.Name;
                }
            }
            names = "|[" + names + "]";
            return names;
        }

        /// <summary>
        /// Replaces the "#ModifyStatus'" placeholder with the status codes joined by commas; a null
        /// Status returns mDL unchanged. The loop runs to the length of Options.AdressTypes, which
        /// is the array Open passes in as Status. Example: {"A","K"} gives "A,K".
        /// </summary>
        private string BuildStatusQuerry(string mDL, string[] Status)
        {

            string statusList = "";
            if (Status == null)
                return mDL;

            statusList = Status[0];
            for (int i = 1; i <= Options.AdressTypes.Length - 1; i++)
            {
                statusList = statusList + "," + Status[i];
            }

            mDL = mDL.Replace(cModifyStatus, statusList);

            return mDL;
        }

        /// <summary>
        /// Fills "#ModifyDateTime#" with a "from|to" range, both ends in dd.MM.yyyy HH:mm:ss. From
        /// is Options.From, and to is the local time now plus one day. Because the upper end lies a
        /// day ahead of the call, changes made up to the moment of the query fall inside the range.
        /// </summary>
        private string BuildTimeQuerry(string mDL)
        {

            string range = Options.From.ToString("dd.MM.yyyy HH:mm:ss") + "|" + DateTime.Now.Add(new TimeSpan(1, 0, 0, 0)).ToString("dd.MM.yyyy HH:mm:ss");
            mDL = mDL.Replace(cModifyDateTime, range);
            DebugOutput.writeln.Prog("");
            DebugOutput.writeln.Prog(mDL);
            DebugOutput.writeln.Prog("");
            return mDL;
        }

        /// <summary>
        /// Oeffnet ein Recordset um Adressen oder Ansprechpartner zu exportieren.
        /// </summary>
        /// <param name="recordFields">Felder(Spalten) die von der büro+ Schnittstelle an Cobra zu uebertragen sind.</param>
        /// <param name="AdressTypes">Adressarten, die exportiert werden sollen. Im seltensten Falle aber nicht ausgeschlossen, dass auch Ansprechpartner dadurch exportiert werden.</param>
        /// <returns>Wanhr bei erfolgreichem Open. false im Fehlerfalle.</returns>
        /// <example>
        ///     <code>
        ///     Open(recordFields, new string[]{"A"});
        ///     </code>
        /// </example>
        public bool Open(System.Collections.Generic.IEnumerable<IFieldMetaInformation> recordFields, DateTime from, string[] AdressTypes)
        {
            DebugOutput.writeln.Logger("Open IEnumerable<IFieldMetaInformation> recordFields, DateTime from, string[] AdressTypes"); 
            // An empty array is stored as null, which Open(recordFields) reads as no status
            // filter.
            if ((AdressTypes != null) && (AdressTypes.Length > 0))
                Options.AdressTypes = AdressTypes;
            else
                Options.AdressTypes = null;
            Options.From = from;
            return Open(recordFields);
        }

        /// <summary>
        /// Oeffnet ein Recordset um Adressen oder Ansprechpartner zu exportieren.
        /// </summary>
        /// <param name="recordFields">Felder(Spalten) die von der büro+ Schnittstelle an Cobra zu uebertragen sind.</param>
        /// <param name="AdressTypes">Adressarten, die exportiert werden sollen. Im seltensten Falle aber nicht ausgeschlossen, dass auch Ansprechpartner dadurch exportiert werden.</param>
        /// <returns>Wanhr bei erfolgreichem Open. false im Fehlerfalle.</returns>
        public bool Open(System.Collections.Generic.IEnumerable<IFieldMetaInformation> recordFields, string[] AdressTypes)
        {
            DebugOutput.writeln.Logger("Open IEnumerable<IFieldMetaInformation> recordFields, string[] AdressTypes");
            if ((AdressTypes != null) && (AdressTypes.Length > 0))
                Options.AdressTypes = AdressTypes;
            else
                Options.AdressTypes = null;
            // DateTime.MinValue means no time filter, so this overload reads all addresses of the
            // given types regardless of their change date.
            Options.From = DateTime.MinValue;
            return Open(recordFields);
        }

        /// <summary>
        /// Oeffnet ein Recordset um Adressen oder Ansprechpartner zu exportieren.
        /// </summary>
        /// <param name="recordFields">Felder(Spalten) die die büro+ Schnittstelle an Cobra zu uebertragen hat.</param>
        public bool Open(System.Collections.Generic.IEnumerable<IFieldMetaInformation> recordFields, DateTime from)
        {
            DebugOutput.writeln.Logger("Open IEnumerable<IFieldMetaInformation> recordFields, DateTime from");
           // Clearing the types makes the time-only branch of Open(recordFields) apply.
           Options.AdressTypes = null;
            Options.From = from;
            return Open(recordFields);
        }

        /// <summary>
        /// Oeffnet ein Recordset um Adressen oder Ansprechpartner zu exportieren.
        /// </summary>
        /// <param name="recordFields">Felder(Spalten) die die büro+ Schnittstelle an Cobra zu uebertragen hat.</param>
        public bool Open(System.Collections.Generic.IEnumerable<IFieldMetaInformation> recordFields)
        {
            DebugOutput.writeln.Logger("Open IEnumerable<IFieldMetaInformation> recordFields");

            bool result = false;

            // The four branches cover each combination of a time filter (From != MinValue) and a
            // status filter (AdressTypes != null). Options keeps the values set by the last
            // overload, so calling this overload directly reuses them.
            if ((Options.From == DateTime.MinValue) & (Options.AdressTypes == null))
            {
                // All addresses. The {0} of the template stays in cAdrmDL, where PrepareImport and
                // Row fill it with "First" or "Next".
                cAdrmDL = cAdressen;
                // BuildConfigQuerry throws while no configuration was set through
                // ActiveConfigutaion. These calls lie outside the try below, so that exception
                // reaches the caller of Open.
                cAdrmDL = BuildConfigQuerry(cAdrmDL);
                cAdrmDL = cAdrmDL + BuildFieldList(recordFields);
            }
            else if ((Options.From == DateTime.MinValue) && (Options.AdressTypes != null))
            {
                // Status only: the status codes fill the index list of the template, and
                // cAdrmDLRoh keeps the query before they are filled in.
                cAdrmDLRoh = cAdressenStatus;
                cAdrmDLRoh = BuildConfigQuerry(cAdrmDLRoh);
                cAdrmDLRoh = cAdrmDLRoh + BuildFieldList(recordFields);
                cAdrmDL = BuildStatusQuerry(cAdrmDLRoh, Options.AdressTypes);
            }
            else if ((Options.From != DateTime.MinValue) && (Options.AdressTypes != null))
            {
                // Time and status: the LtzAend index range selects the records, and the status
                // codes go in as a "Filter=Status='..' or .." expression rather than an index
                // list.
                cAdrmDLRoh = cAdressenLtzAendFilter;
                cAdrmDLRoh = BuildConfigQuerry(cAdrmDLRoh);
                cAdrmDLRoh = cAdrmDLRoh + BuildFieldList(recordFields);
                cAdrmDL = BuildTimeQuerry(cAdrmDLRoh);
                cAdrmDL = BuildFilterQuerry(cAdrmDL, Options.AdressTypes);
            }
            else if ((Options.From != DateTime.MinValue) && (Options.AdressTypes == null))
            {
                // Time only: all records whose LtzAend lies in the range built by BuildTimeQuerry.
                cAdrmDLRoh = cAdressenLtzAend;
                cAdrmDLRoh = BuildConfigQuerry(cAdrmDLRoh);
                cAdrmDLRoh = cAdrmDLRoh + BuildFieldList(recordFields);
                cAdrmDL = BuildTimeQuerry(cAdrmDLRoh);
            }

            DebugOutput.writeln.Prog("Open " + cAdrmDL);

            try
            {
                // Open always restarts through PrepareImport ("First"). FirstRow is reset here,
                // so the first Next after Open, even one that follows a read stopped early, goes
                // through PrepareImport again and does not send "Next".
                FirstRow = true;
                result = PrepareImport(cAdrmDL);
            }
            catch (Exception e)
            {
                string msg = "Es ist ein Fehler beim Importieren aufgetreten.\r\nBitte kontrollieren Sie ihre Einstellungen in beiden Programmen.\r\nOft fehlt die Einstellung für \"Letzte Datensatzänderung\" im Db Manager der büro+.";
                DebugOutput.writeln.Error(msg, e);
                BpMessageBox.Show(msg+"\r\n\r\nFehlermeldung in Open:\r\n" + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Gibt an welches Feld im cobra den Primaeren Index des Datensatzes darstellt.
        /// </summary>
        /// <returns>NULL wenn cobra korrupt ist.</returns>
        public IFieldMetaInformation PrimaryKeyFieldName
        {
            get
            {
                DebugOutput.writeln.Logger("get Primary KeyFieldName");
                // When no reader exists, reading AdressMetaInfo runs PrepareImport with the
                // meta-field query, so XmlImport is set before MetaList is read.
                if (XmlImport == null)
                {
                    System.Collections.Generic.IEnumerable<IFieldMetaInformation> m = AdressMetaInfo;
                }
                // The first meta entry marked IsSystem is cached in _IndexField and returned on
                // later reads without a new search. An empty MetaList returns null without caching
                // anything.
                if (_IndexField == null)
                {
                    if (XmlImport.MetaList.Count == 0)
                        return null;

                    foreach (MetaInfo Value in XmlImport.MetaList)
                    {
                        if (Value.IsSystem == true)
                        {
                            _IndexField = Value;
                            break;
                        }
                    }
                }
                return _IndexField;
            }
        }

        /// <summary>
        /// Looks up the meta entry named "LtzAend" in the same way as PrimaryKeyFieldName, ignoring
        /// case, and caches it in _TimeStampField. With no match it returns null, and the search
        /// repeats on the next read.
        /// </summary>
        public IFieldMetaInformation TimeStampFieldName
        {
            get
            {
                if (XmlImport == null)
                {
                    System.Collections.Generic.IEnumerable<IFieldMetaInformation> m = AdressMetaInfo;
                }
                if (_TimeStampField == null)
                {
                    if (XmlImport.MetaList.Count == 0)
                        return null;

                    foreach (MetaInfo Value in XmlImport.MetaList)
                    {
                        if (String.Compare(Value.Name, "LtzAend", true) == 0)
                        {
                            _TimeStampField = Value;
                            break;
                        }
                    }
                }
                if (_TimeStampField == null)
                {
                    DebugOutput.writeln.Logger("TimeStampFieldName NICHT gefunden.");
                }
                else{
                    DebugOutput.writeln.Logger("TimeStampFieldName" + _TimeStampField.Name);
                }
                return _TimeStampField;
            }
        }

        /// <summary>
        /// Gibt den Hauptansprechpartner/Unteradresse einer Adresse als "versteckte" unterdatensaetze zurueck.
        /// </summary>
        public IFieldValue[][] GetCurrentSubRecords(IFieldValue[] mainRecordValues)
        {
            DebugOutput.writeln.Logger("GetCurrentSubrecords");
            return CurrentSubRecords(mainRecordValues);
        }

        /// <summary>
        /// The connector serves as its own binding.
        /// </summary>
        public IErpBinding Binding
        {
            get
            {
                DebugOutput.writeln.Logger("get Binding");
                return this;
            }
        }

        /// <summary>
        /// The company set by the last Bind; null until Bind has run.
        /// </summary>
        public ErpCompany Company
        {
            get
            {
                DebugOutput.writeln.Logger("get Company");
                return _ErpCompany;
            }
        }

        /// <summary>
        /// Returns true for the four features that set true and false for
        /// SupportsModificationTimeStamp. Any value not listed also gets false.
        /// </summary>
        public bool Supports(ErpSupports support)
        {
            bool bResult = false;
            switch (support)
            {
                case ErpSupports.SupportsGetCurrentNextID:
                    {
                        bResult = true;
                        break;
                    }
                case ErpSupports.SupportsGetCurrentSubRecords:
                    {
                        bResult = true;
                        break;
                    }
                case ErpSupports.SupportsShowCustomer:
                    {
                        bResult = true;
                        break;
                    }
                case ErpSupports.SupportsModificationTimeStamp:
                    {
                        bResult = false;
                        break;
                    }
                case ErpSupports.SupportsSubRecordsOnExport:
                    {
                        bResult = true;
                        break;
                    }
            }
            DebugOutput.writeln.Logger("Supports " + support.ToString() + " " + bResult.ToString());
            return bResult;
        }

        /// <summary>
        /// Asks the ERP for the status parameter list and returns the first column of each row. The
        /// values are joined with commas and split again, so an answer without rows gives an array
        /// holding one empty string. A GetData failure leaves s empty before it is parsed.
        /// </summary>
        public string[] AdressTypes
        {
            get
            {
                DebugOutput.writeln.Logger("get AdressTypes Status||[]|[Parameter]|[Bez]");
                string s = "";
                try
                {
                    s = BpApp(false).GetData(cAdrParamStatus);
                }
                catch (Exception ex)
                {
                    DebugOutput.writeln.Error("Die Funktion AdressTypes konnte nicht ausgeführt werden.", ex);
                }
                cobraXmlReader TmpImport = new cobraXmlReader(s, true);

                s = "";

                foreach (BpNTClassInternal.DataObject dataObj in TmpImport.DataProvider)
                {

                    if (s == "")
                        s = "" + dataObj[0];
                    else
                        s = s + "," + dataObj[0];
                }

                return s.Split(",".ToCharArray());
            }
        }


        /// <summary>
        /// Binds to the company chosen in the ERP. A separate COM application, not the shared _App,
        /// calls "[MandantAnmeldung]" and passes the current company's ConnectionInfo when one
        /// exists. The answer, split on "#", supplies the two values of the new ErpCompany. Its
        /// ConnectionInfo, split on "|", becomes LoginParams, and BpApp(true) then drops the shared
        /// session so the next BpApp(false) logs in with them. A failed FunctionCall returns null;
        /// any other exception returns _ErpCompany as it stands.
        /// </summary>
        public ErpCompany Bind()
        {
            try
            {
                DebugOutput.writeln.Logger("Bind");

                string retStr = "";
                // Three slots: an answer with more than three "#" parts makes CopyTo throw into
                // the outer catch, and fewer parts leave the rest empty.
                string[] array = new string[3] { "", "", "" };

                AppCreateFrm AppCF = new AppCreateFrm();

                // This application gets empty login parts and stays apart from the shared session
                // kept in _App.
                IAutoApplication10 App = AppCF.ComApplication("", "", "");
                try
                {
                    // An Init failure is only logged, and the FunctionCall below still runs.
                    App.Init("GetKundendaten", "", "", "");
                }
                catch (Exception ex)
                {
                    DebugOutput.writeln.Error("Die Funktion Bind ist fehlgeschlagen. Position:Init", ex);
                }

                string functionCall;
                try
                {
                    functionCall = "[MandantAnmeldung]";
                    if (_ErpCompany != null)
                    {
                        functionCall = functionCall + "||[" + _ErpCompany.ConnectionInfo + "]";
                    }
                    try
                    {
                        if (App != null)
                        {
                            // TrimEnd with a null char array strips trailing white space before
                            // the split.
                            retStr = App.FunctionCall(functionCall).TrimEnd(default(char[]));
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugOutput.writeln.Error("Die Funktion Bind ist fehlgeschlagen. Position:FunctionCall", ex);
                        return null;
                    }
                    retStr.Split("#".ToCharArray()).CopyTo(array, 0);
                }
                finally
                {
                    // The temporary COM object is released whether the call succeeded or not.
                    if (Marshal.IsComObject(App)) Marshal.ReleaseComObject(App);
                }

                _ErpCompany = new ErpCompany(array[0], array[1]);
                // LoginParams has three slots, so a ConnectionInfo with more than three "|" parts
                // throws here as well.
                _ErpCompany.ConnectionInfo.Split("|".ToCharArray()).CopyTo(LoginParams, 0);

                BpApp(true);

                return _ErpCompany;
            }
            catch (Exception) { return _ErpCompany; }
        }

        /// <summary>
        /// Reports 0 regardless of the open read.
        /// </summary>
        public int Count
        {
            get
            {
                DebugOutput.writeln.Logger("get Count");
                return 0;
            }
        }


        #region Sortingsuggestions

        private FieldLink createFieldLink(string cobraFieldName, string erpFieldName, bool Override, bool IsIdent)
        {
            FieldLink link = new FieldLink();
            link.CobraFieldName = cobraFieldName;
            link.ErpFieldName = erpFieldName;
            link.Override = Override;
            link.IsIdent = IsIdent;
            return link;
        }

        #endregion

        /// <summary>
        /// Suggests a fixed mapping from CRM field names to ERP field names. Every link overrides
        /// (Override), and none is an identity field (IsIdent). Each read builds a new
        /// FieldMapping.
        /// </summary>
        public FieldMapping FieldMappingSuggestion
        {
            get
            {
                DebugOutput.writeln.Logger("get FieldMappingSuggestion");
                FieldMapping Mapping = new FieldMapping();

                System.Collections.Generic.List<FieldLink> bBackList = new System.Collections.Generic.List<FieldLink>();
                bBackList.Add(createFieldLink("COMPANY1", "Ans.Na2", true, false));
                bBackList.Add(createFieldLink("COMPANY2", "Ans.Na3", true, false));
                bBackList.Add(createFieldLink(",INTERNET", "Ans.WSeite", true, false));
                bBackList.Add(createFieldLink(",FAX", "Ans.Fax", true, false));
                bBackList.Add(createFieldLink(",PHONE", "Ans.Tel", true, false));
                bBackList.Add(createFieldLink(",POSTBOXZIP", "Ans.PfPLZ", true, false));
                bBackList.Add(createFieldLink(",POSTBOX", "Ans.Postf", true, false));
                bBackList.Add(createFieldLink(",ZIP", "Ans.PLZ", true, false));
                bBackList.Add(createFieldLink(",CITY", "Ans.Ort", true, false));
                bBackList.Add(createFieldLink(",STREET", "Ans.Str", true, false));
                bBackList.Add(createFieldLink(",EMAIL", "Ans.Asp.EMail1", true, false));
                bBackList.Add(createFieldLink(",MOBILEPHONE", "Ans.Asp.MTel", true, false));
                bBackList.Add(createFieldLink(",TOPERSON", "Ans.Asp.Anr", true, false));
                bBackList.Add(createFieldLink(",POSITION", "Ans.Asp.Pos", true, false));
                bBackList.Add(createFieldLink(",DEPARTMENT", "Ans.Asp.Abt", true, false));
                bBackList.Add(createFieldLink(",TITLE", "Ans.Asp.Tit", true, false));
                bBackList.Add(createFieldLink(",LASTNAME", "Ans.Asp.NNa", true, false));
                bBackList.Add(createFieldLink(",FIRSTNAME", "Ans.Asp.VNa", true, false));

                Mapping.Mappings = bBackList.ToArray();
                return Mapping;
            }
        }

        /// <summary>
        /// Fuehrt den Login gemaess der uebergebenen Parameter durch.
        /// </summary>
        /// <param name="companyToOpen">Parameter bestehend aus strUser und strPassword</param>
        public void Login(ErpCompany companyToOpen, string cobraUser)
        {
            DebugOutput.writeln.Logger("Login");
            // Stores the connection parts for BpApp: LoginParams[1] and [2] go to ComApplication
            // and Init, and [0] goes to SelectMand. More than three "|" parts make CopyTo throw
            // before _Login is set.
            companyToOpen.ConnectionInfo.Split("|".ToCharArray()).CopyTo(LoginParams, 0);
            try
            {
                // Keeps only the part after the first "|" as the external user name; for example,
                // "a|b" gives "b". A value without "|" throws on index 1 and leaves _cobraUser
                // null.
                if (!string.IsNullOrEmpty(cobraUser))
                {
                    _cobraUser = cobraUser.Split("|".ToCharArray())[1];
                }
            }
            catch
            {
                _cobraUser = null;
            }
            // From here on BpApp(false) may create the shared session; before this it returns
            // null. The user name reaches the COM object only when BpApp creates it.
            _Login = true;
        }


        /// <summary>
        /// Hohl den nächsten Datensatz aus dem geöffneten RecordSet
        /// </summary>
        /// <returns>null bei EOR</returns>
        public IFieldValue[] Next()
        {
            DebugOutput.writeln.Logger(cNext);
            IFieldValue[] bBack;

           bBack = Row(cAdrmDL, ref FirstRow);
           DebugOutput.writeln.Values(bBack);
            // A null row sets FirstRow again, so the following Next starts a new read of cAdrmDL
            // with "First".
            if (bBack == null)
                FirstRow = true;
            return bBack;
        }

        #region IErpConfigEx Member
        /// <summary>
        /// Anzeigen des Konfigurations-Dialogs für die ERP Software (Modal)
        /// </summary>
        /// <param name="parentWindow">Handle auf das Parent-Window</param>
        public bool ShowConfigExForm(IntPtr parentWindow)
        {
            try
            {
                // Sends the current configuration to the ERP's configuration dialog, read through
                // the getter with its version line and followed by the parent window handle. The
                // answer is stored through the setter, which also marks the configuration as
                // written. A failed call returns false and leaves the configuration unchanged.
                ActiveConfigutaion = BpApp(false).FunctionCall("[CobraConfig]||["+ this.ActiveConfigutaion+"]|["+ parentWindow.ToString()+"]");
            }
            catch (Exception ex)
            {
                DebugOutput.writeln.Error("Fehler bei ShowConfigExForm FunctionCall", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Konfiguration der Schnittstelle
        /// </summary>
        public string ActiveConfigutaion
        {
            get
            {
                DebugOutput.writeln.Logger("get ActiveConfigutaion");
                FileVersionInfo tmpVertsionInfo =
                    FileVersionInfo.GetVersionInfo(
                        Assembly.GetExecutingAssembly().Location);

                // An empty configuration becomes only the line "KonfigVersionNumber=" followed by
                // this assembly's file version as Major.Minor.Build.Private. The getter writes to
                // the static cCobraConfig but does not set bCobraConfigWritten, so
                // BuildConfigQuerry keeps throwing until the setter has run.
                if (string.IsNullOrEmpty(cCobraConfig))
                {
                    cCobraConfig = csKonfigVersionNumber + string.Format("{0}.{1}.{2}.{3}",
                            tmpVertsionInfo.FileMajorPart,
                            tmpVertsionInfo.FileMinorPart,
                            tmpVertsionInfo.FileBuildPart,
                            tmpVertsionInfo.FilePrivatePart);
                    return cCobraConfig;
                }
                
                // Splitting on the char array breaks at every \r and every \n. RemoveEmptyEntries
                // drops the blank entries between a \r\n pair and any empty lines, so joining with
                // \r\n leaves one break per line.
                List<string> cobraConfigs = new List<string>(cCobraConfig.Split("\r\n".ToCharArray()).Length);
                cobraConfigs.AddRange(cCobraConfig.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));

                string buffer;
                // Every line that contains the version key is removed, so exactly one fresh
                // version line is appended below, and repeated reads do not pile them up.
                for (int i = cobraConfigs.Count - 1; i >= 0; i--)
                {
                    buffer = cobraConfigs[i];
                    if (buffer.Contains(csKonfigVersionNumber))
                    {
                        cobraConfigs.Remove(buffer);
                    }
                }
                cCobraConfig = string.Join("\r\n", cobraConfigs.ToArray());

                cCobraConfig = cCobraConfig + "\r\n" +
                    csKonfigVersionNumber + string.Format("{0}.{1}.{2}.{3}",
                            tmpVertsionInfo.FileMajorPart,
                            tmpVertsionInfo.FileMinorPart,
                            tmpVertsionInfo.FileBuildPart,
                            tmpVertsionInfo.FilePrivatePart);

                return cCobraConfig;
            }
            set
            {
                DebugOutput.writeln.Logger("set ActiveConfigutaion");

                // Marks the configuration as written even for an empty value, which lets
                // BuildConfigQuerry proceed.
                bCobraConfigWritten = true;
                cCobraConfig = value;

                string buffer;
                // Old version lines are stripped as in the getter before the current one is
                // appended. An empty value ends up as "\r\n" followed by the version line.
                if (!string.IsNullOrEmpty(cCobraConfig))
                {
                    List<string> cobraConfigs = new List<string>(cCobraConfig.Split("\r\n".ToCharArray()).Length);
                    cobraConfigs.AddRange(cCobraConfig.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));

                    for (int i = cobraConfigs.Count - 1; i >= 0; i--)
                    {
                        buffer = cobraConfigs[i];
                        if (buffer.Contains(csKonfigVersionNumber))
                        {
                            cobraConfigs.Remove(buffer);
                        }
                    }
                    cCobraConfig = string.Join("\r\n", cobraConfigs.ToArray());
                }

                FileVersionInfo tmpVertsionInfo =
                    FileVersionInfo.GetVersionInfo(
                        Assembly.GetExecutingAssembly().Location);
                cCobraConfig = cCobraConfig + "\r\n" +
                    csKonfigVersionNumber + string.Format("{0}.{1}.{2}.{3}",
                            tmpVertsionInfo.FileMajorPart,
                            tmpVertsionInfo.FileMinorPart,
                            tmpVertsionInfo.FileBuildPart,
                            tmpVertsionInfo.FilePrivatePart);
            }
        }
        #endregion
    }
}
