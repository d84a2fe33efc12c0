/*
 * Keeps the connector's state and its link to the ERP's COM automation. The application object is
 * created on first use and shared by every connector through static fields, together with the
 * login parts, the init and company flags and the configuration text. After Login, BpApp creates
 * the session, runs Init and selects the company, and it tears the session down on request;
 * Dispose releases it. UpdateOrInsertCustomer writes a CRM address back: it opens a matching ERP
 * record or appends a new one, checks the time stamps, may ask the user, writes the fields and
 * posts. The CRM command list and the export query templates are defined here too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;

using BpNT;
using BpNTClassInternal;


using Cobra.ErpConnectBL.Interfaces;
using Cobra.ErpConnectBL.Configuration;

namespace BpNTClass
{
    /// <summary>
    /// BpNT Connector Klasse
    /// </summary>
    public partial class BpNTConnector : IErpBinding, IErpSession, IErpConfigEx, IDisposable
    {
        #region Constructor/Destructor
        /// <summary>
        /// Contruktdor der Klasse BpNTConnector
        /// </summary>
        public BpNTConnector()
        {
            DebugOutput.writeln.Logger("create BpNTConnector");
            // Read büro+ Version from RegisrtyHelper
            CheckMinVersion("");
        }

        /// <summary>
        /// Destructor der Klasse BpNTConnector
        /// </summary>
        ~BpNTConnector()
        {
            // The COM session and data set are static and shared by every connector, so only
            // Dispose releases them, not the finalizer of one connector while others still work.
        }
        #endregion

        ///
        ///Definition der Values im Optionsstring
        ///
        private static string cCobraConfig = "";
        /// <summary>
        /// Login parts from ConnectionInfo split on "|": [0] goes to SelectMand, [1] and [2] go to
        /// ComApplication and Init. They are static, so every connector uses the values from the
        /// last Login or Bind.
        /// </summary>
        private static string[] LoginParams = new string[3] { "", "", "" };

        /// <summary>
        /// Progress flags of the shared session. BpApp copies them from AppCreateFrm when it
        /// creates _App and completes any missing step on each later call.
        /// </summary>
        private static bool ComInit = false;

        private static bool MandSelected = false;

        /// <summary>
        /// Per connector: set while CreateInternalDataSource retries after a failure, and cleared
        /// by its next successful GetData.
        /// </summary>
        private bool _retry = false;
        /// <summary>
        /// Set by Login; until then BpApp(false) returns null. Dispose leaves it set.
        /// </summary>
        private static bool _Login = false;

        /// <summary>
        /// Reader of the current export read, replaced by each PrepareImport. Row, AdressMetaInfo
        /// and the key and time-stamp lookups read from it.
        /// </summary>
        private cobraXmlReader XmlImport = null;
        private BpXmlReader XmlSubRecordImport = null;
        private BpXmlReader XmlLive = null;


        /// <summary>
        /// Lets the COM error message box appear at most once, until a later Init or SelectMand
        /// succeeds.
        /// </summary>
        private static bool ErrorShown = false;


        /// <summary>
        /// Filters for the next Open: From equal to DateTime.MinValue means no time filter, and a
        /// null AdressTypes means no status filter.
        /// </summary>
        private Tableoptions Options = new Tableoptions();
        /// <summary>
        /// Data set cached by BpTbl under its name; it is static and is released by Dispose.
        /// </summary>
        private static BpNT.IAutoDataSet8 _bpntTable = null;

        private IFieldMetaInformation _IndexField = null;
        private IFieldMetaInformation _TimeStampField = null;
        private ErpCompany _ErpCompany = null;

        /// <summary>
        /// Freigabe der Schnittstelle
        /// </summary>
        public void Dispose()
        {
            // The session is static, so disposing one connector ends it for all of them. _Login
            // stays set, so a later BpApp(false) builds a new session.
            DebugOutput.writeln.Logger("dispose");
            if (_bpntTable != null)
            {
                if (Marshal.IsComObject(_bpntTable)) Marshal.ReleaseComObject(_bpntTable);
                _bpntTable = null;
            }
            if (_App != null)
            {
                try
                {
                    // LogOff errors are ignored so that the COM object is still released.
                    _App.LogOff();
                }
                catch { };
                if (Marshal.IsComObject(_App)) Marshal.ReleaseComObject(_App);
                _App = null;
                ComInit = false;
                MandSelected = false;
            }
            GC.SuppressFinalize(this);
        }

        protected class Tableoptions
        {
            public System.DateTime From = DateTime.MinValue;
            public String[] AdressTypes = null;
        }

        private ErpCommandItem[] _erpCommand = null;


        /// <summary>
        /// cAdrmDL is the export query built by Open and reused by every Next. cAdrmDLRoh holds the
        /// same query before the time or status values are filled in.
        /// </summary>
        private string cAdrmDLRoh = "";
        private string cAdrmDL = "";

        /// <summary>
        /// Set only by the ActiveConfigutaion setter; BuildConfigQuerry throws while it is false.
        /// </summary>
        private static bool bCobraConfigWritten = false;
        /// <summary>
        /// True while the next Next must start a read with "First". Row clears it after the first
        /// answer, and Open or a null row set it again.
        /// </summary>
        private bool FirstRow = true;

        /// <summary>
        /// Shared COM application, created by BpApp(false) and released by BpApp(true) and by
        /// Dispose.
        /// </summary>
        private static IAutoApplication10 _App = null;
        /// <summary>
        /// External user name from Login; it is given to _App only when BpApp creates the object.
        /// </summary>
        private string _cobraUser = null;

        /// <summary>
        /// Warns when the installed ERP build is below 4115. With aVersion, the third dot part is
        /// parsed. Otherwise the build comes from the file version of the program registered as
        /// LocalServer32 under the fixed CLSID. A missing key leaves BuildNo at 0, which also
        /// triggers the warning. The constructor passes an empty string, so construction reads the
        /// registry.
        /// </summary>
        private void CheckMinVersion(string aVersion)
        {

            int BuildNo = 0;

            // Versionsinformationen aus dem Bpnt Programmverzeichnis erstellen
            if (!string.IsNullOrEmpty(aVersion))
            {
                String[] array = aVersion.Split(".".ToCharArray());
                if (!string.IsNullOrEmpty(array[2]))
                {
                    // A non-numeric part makes int.Parse throw, and fewer than three parts throw
                    // on array[2].
                    BuildNo = int.Parse(array[2]);
                }
            }
            else
            {
                RegistryKey LocalServerKey =
                    Registry.ClassesRoot.OpenSubKey("CLSID\\{C74FB8F3-A6EF-11D2-B95E-004005232B30}\\LocalServer32");
                if (LocalServerKey != null)
                {
                    FileVersionInfo BpntVersionInfo = FileVersionInfo.GetVersionInfo(LocalServerKey.GetValue("") as string);
                    BuildNo = BpntVersionInfo.ProductBuildPart;
                    LocalServerKey.Close();
                }
            }

            if (BuildNo < 4115)
            {
                DebugOutput.writeln.Logger(rsVersionError + "Vorhanden:\t" + BuildNo.ToString() + "\r\nErwartet:\t\t" + 4115);
                BpMessageBox.ShowPanic(rsVersionError +
                    "Vorhanden:\t" + BuildNo.ToString() +
                    "\r\nErwartet:\t\t" + 4115 + "\r\n" +
                    "\r\n" + "Bitte installieren Sie ein aktuelles büro+ Update.");
            }
        }

        /// <summary>
        /// holt und speicher im Programm das büro+ Programmobjekt
        /// </summary>
        /// <param name="aDestroy"></param>
        /// <returns></returns>
        private BpNT.IAutoApplication10 BpApp(bool aDestroy)
        {
            // Returns the shared COM application and builds it step by step. First AppCreateFrm
            // creates it with the login parts. Init runs if the form did not run it, and the
            // company is selected with LoginParams[0] once Init has succeeded. Each call resumes
            // at the first missing step. With aDestroy it logs off, releases the object and
            // returns null. Before Login, a call without aDestroy returns null, so callers that
            // use the result at once throw inside their own try blocks.
            DebugOutput.writeln.Logger("Create BpNT.Application(aDestroy:"+aDestroy+")");

            string exception = "";
            if (!_Login && !aDestroy)
            {
                DebugOutput.writeln.Logger("BpNT.Application(aDestroy:" + aDestroy + ") aufgerufen ohne LOGIN");
                return null;
            }
            if (aDestroy)
            {
                
                if (_App != null)
                {
                    try
                    {
                        _App.LogOff();
                    }
                    catch { };
                    if (Marshal.IsComObject(_App)) Marshal.ReleaseComObject(_App);
                }
                _App = null;
            }
            else
            {
                if (_App == null)
                {
                    AppCreateFrm AppCF = new AppCreateFrm();
                    _App = AppCF.ComApplication(LoginParams[1], LoginParams[2], LoginParams[0]);

                    // The flags are taken from the form, so a rebuilt session starts from the
                    // form's state, not from the old session's flags.
                    ComInit = AppCF.Init;
                    MandSelected = AppCF.Select;
                    exception = AppCF.ComError;

                    // The external user name is set only when the object is created, so a later
                    // Login takes effect only after the next rebuild.
                    if (_App != null && !string.IsNullOrEmpty(_cobraUser))
                    {
                        _App.ExternalUserName = _cobraUser;
                    }
                }
                // Init runs only while ComInit is false. On success it clears ErrorShown, so a
                // later failure is shown again.
                if (!ComInit)
                {
                    try
                    {
                        if (_App != null)
                        {
                            _App.Init("cobra - CRM PLUS (Anbindung v2)", "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", LoginParams[1], LoginParams[2]);
                            ComInit = true;
                            ErrorShown = false;
                        }
                    }
                    catch(Exception ex)
                    {
                        exception = ex.Message;
                    }
                }
                // The company is selected only after Init has succeeded and only while no company
                // is selected yet.
                if (!MandSelected && ComInit)
                {
                    try
                    {
                        if (_App != null)
                        {
                            _App.SelectMand(LoginParams[0]);
                            MandSelected = true;
                            ErrorShown = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex.Message;
                    }
                }
                // Any error from creation, Init or selection is logged on every call but shown
                // only once. _App is returned anyway, and it may be null or not fully set up.
                if (!string.IsNullOrEmpty(exception))
                {
                    DebugOutput.writeln.Logger(rsComError + "\r\nFehlermeldung:\r\n" + exception);
                    if (ErrorShown == false)
                    {
                        BpMessageBox.Show(rsComError + "\r\nFehlermeldung:\r\n" + exception);
                        ErrorShown = true;
                    }
                }
            }
            return _App;
        }

        /// <summary>
        /// Returns the cached data set when its Name matches. Otherwise it releases that data set
        /// and creates one for the named data set info, so only one is held at a time.
        /// </summary>
        private BpNT.IAutoDataSet8 BpTbl(string Name)
        {
            if (_bpntTable != null)
                if (_bpntTable.Name == Name)
                    return _bpntTable;
            if (_bpntTable != null)
            {
                if (Marshal.IsComObject(_bpntTable)) Marshal.ReleaseComObject(_bpntTable);
                _bpntTable = null;
            }
            _bpntTable = BpApp(false).DataSetInfos[Name].CreateDataSetEx();
            return _bpntTable;
        }

        /// <summary>
        /// Returns true for a null query, or for an empty one when more than one address type is
        /// set; otherwise false.
        /// </summary>
        private bool NexTAdress(string Query)
        {
            if (Query == null)
                return true;
            if (Query == "" && this.Options.AdressTypes != null && this.Options.AdressTypes.Length > 1)
                return true;
            return false;
        }


        #region ErpReadSession Member

        /// <summary>
        /// Placeholders in the query templates: "#Modify#" takes a record key, "#ModifyStatus'" the
        /// status codes, "#ModifyDateTime#" the time range, "#ModifyConfig#" the configuration and
        /// "#ModifyFilter#" the status filter.
        /// </summary>
        private const string cModify = "#Modify#";
        private const string cModifyStatus = "#ModifyStatus'";
        private const string cModifyDateTime = "#ModifyDateTime#";
        private const string cModifyConfig = "#ModifyConfig#";
        private const string cModifyFilter = "#ModifyFilter#";

        /// <summary>
        /// String.Format puts these into the {0} of a template: "First" opens a read, and "Next"
        /// fetches each following row.
        /// </summary>
        private const string cFirst = "First";
        private const string cNext = "Next";

        private const string cAdr = "Adressen|ID|[0]|[MetaFieldListe|HauptAdrAnsAsp]";
        private const string cAdrParamStatus = "Status||[]|[Parameter]|[Bez]";

        /// <summary>
        /// Export templates, one per Open branch: all addresses by ID, by status index list, by
        /// LtzAend range, and by LtzAend range with a status filter after the configuration.
        /// </summary>
        private const string cAdressen = "Adressen|ID|[]|[{0}|HauptAdrAnsAsp]|[#ModifyConfig#]";
        private const string cAdressenStatus = "Adressen|Status|[#ModifyStatus']|[Optional|IndexListe|{0}|HauptAdrAnsAsp]|[#ModifyConfig#]";
        private const string cAdressenLtzAend = "Adressen|LtzAend|[#ModifyDateTime#]|[Optional|IndexRange|{0}|HauptAdrAnsAsp]|[#ModifyConfig#]";
        private const string cAdressenLtzAendFilter = "Adressen|LtzAend|[#ModifyDateTime#]|[Optional|IndexRange|{0}|HauptAdrAnsAsp]|[#ModifyConfig#|#ModifyFilter#]";

        /// <summary>
        /// Template for the sub-records of one address, keyed through "#Modify#".
        /// </summary>
        private const string cSubAdressen = "2|Adressen|ID|[#Modify#]|[Optional|NebenAdrAnsAsp]|[#ModifyConfig#]";

        private const string rsComError = "Die COM Instanz von büro+ konnte nicht korrekt erstellt werden.\r\nAlle weiteren Operationen werden Fehlerhaft sein.\r\nBitte kontrollieren Sie Ihre Einstellungen der Verbindung und starten die Anwendung neu.\r\n";
        private const string rsVersionError = "Die Installierte büro+ Version ist veraltet.\r\nDie Funktionsfähigkeit der Schnittstelle ist nicht gewährleistet.\r\n\r\n";
        #endregion

        ErpCommandItem[] Cobra.ErpConnectBL.Interfaces.IErpSession.SupportedCommands
        {
            get
            {
                DebugOutput.writeln.Logger("get SupportetCommands");
                // Built on the first read and cached per connector. Six commands take positions 3
                // to 8 in both toolbar and menu. Setting BeginGroup on the item just added starts
                // a new group at ShowCustomer, CreateReceipt and QueryCustomers.
                if (_erpCommand == null)
                {
                    System.Collections.Generic.List<ErpCommandItem> MyList = new System.Collections.Generic.List<ErpCommandItem>();
                    MyList.Add(CreateErpCommand(ErpCommand.OpenErpSystem, "büro+ öffnen", BpNTClass.Properties.Resources.OpenErpSystem, "Öffnet eine büro+ Instanz", "Öffnet eine büro+ Instanz", 3));
                    MyList.Add(CreateErpCommand(ErpCommand.ShowCustomer, "Adresse anzeigen", BpNTClass.Properties.Resources.ShowCustomer, "Zeigt die Adresse in büro+ an", "Zeigt die Adresse in büro+ an", 4));
                    MyList[MyList.Count - 1].ToolbarItem.BeginGroup = true;
                    MyList.Add(CreateErpCommand(ErpCommand.TransferCustomer, "Adresse übertragen", BpNTClass.Properties.Resources.Adr1Neu, "Adresse in büro+ aufnehmen", "Adresse in büro+ aufnehmen", 5));
                    MyList.Add(CreateErpCommand(ErpCommand.TransferAllCustomers, "Recherche übergeben", BpNTClass.Properties.Resources.AdrXNeu, "Gesamte Recherche in büro+ aufnehmen", "Gesamte Recherche in büro+ aufnehmen", 6));
                    MyList.Add(CreateErpCommand(ErpCommand.CreateReceipt, "Beleg erfassen", BpNTClass.Properties.Resources.CreateReceipt, "Erfasst einen Vorgang zur Adresse", "Erfasst einen Vorgang zur Adresse", 7));
                    MyList[MyList.Count - 1].ToolbarItem.BeginGroup = true;
                    MyList.Add(CreateErpCommand(ErpCommand.QueryCustomers, "Kunden Recherche", BpNTClass.Properties.Resources.QueryCustomers, "Kunden in büro+ recherchieren", "Kunden in büro+ recherchieren", 8));
                    MyList[MyList.Count - 1].ToolbarItem.BeginGroup = true;
                    _erpCommand = MyList.ToArray();
                }
                return _erpCommand;
            }
        }

        /// <summary>
        /// Places the item on the global toolbar as a plain button, and uses the same Position for
        /// the menu row.
        /// </summary>
        private ErpCommandItem CreateErpCommand(ErpCommand erpCommand, string caption, Image image,
            string InfoText, string ToolTiptext, int Position)
        {
            ErpCommandItem item;
            if (image == null)
                item = new ErpCommandItem(erpCommand, caption);
            else
                item = new ErpCommandItem(erpCommand, caption, image);
            item.InfoText = InfoText;
            item.ToolTipText = ToolTiptext;
            item.ToolbarItem.ButtonStyle = ButtonStyle.Button;
            item.ToolbarItem.Position = Position;
            item.MenuInfo.PostionX = MenuInfo.MenuXPosition.ebGlobalToolbar;
            item.MenuInfo.PostionY = Position;
            item.Caption = caption;
            return item;
        }

        /// <summary>
        /// Builds the same item as CreateErpCommand; only the log line differs.
        /// </summary>
        private ErpCommandItem CreateErpSeparator(ErpCommand erpCommand, string caption, Image image,
            string InfoText, string ToolTiptext, int Position)
        {
            DebugOutput.writeln.Logger("CreateErpSeparator");
            ErpCommandItem item;
            if (image == null)
                item = new ErpCommandItem(erpCommand, caption);
            else
                item = new ErpCommandItem(erpCommand, caption, image);
            item.InfoText = InfoText;
            item.ToolTipText = ToolTiptext;
            item.ToolbarItem.ButtonStyle = ButtonStyle.Button;
            item.ToolbarItem.Position = Position;
            item.MenuInfo.PostionX = MenuInfo.MenuXPosition.ebGlobalToolbar;
            item.MenuInfo.PostionY = Position;
            item.Caption = caption;
            return item;
        }

        public string ToolbarName
        {
            get
            {
                DebugOutput.writeln.Logger("get ToolbarName");
                return "microtech Workalot";
            }
        }

        public bool UpdateOrInsertCustomer(ref string customerNumber, IFieldValue[] values, TransferMode mode)
        {
            // Logs and returns false without touching the ERP; writes go through the overload that
            // takes main and sub values.
            DebugOutput.writeln.Logger("STOP UpdateOrInsertCustomer(ref string customerNumber, IFieldValue[] values, TransferMode mode)\r\nDiese Funktion darf von cobra nicht aufgerufen werden.");
            return false;
        }


        /// <summary>
        /// Schreiben (UPdate or Insert) des zu uebergebenen Datensatzes in die Datenquelle der ERP Software
        /// </summary>
        /// <param name="mainCustomerNumber">MainRecordID</param>
        /// <param name="mainValues">Typisierte Properties des MainRecords</param>
        /// <param name="subCustomerNumber">Sub-Record-ID</param>
        /// <param name="subValues">Typisierte Properties des Sub-Records</param>
        /// <param name="mode">Modus (bestätigen beim update oder insert, nur bestätigen beim insert oder im Hintergrund ohen MEssages)</param>
        /// <returns>true bei Erfolg</returns>
        public bool UpdateOrInsertCustomer(ref string mainCustomerNumber, IFieldValue[] mainValues, ref string subCustomerNumber, IFieldValue[] subValues, TransferMode mode)
        {
            DebugOutput.writeln.Logger("UpdateOrInsertCustomer(ref string mainCustomerNumber, IFieldValue[] mainValues, ref string subCustomerNumber, IFieldValue[] subValues, TransferMode " + mode.ToString() + ")");
            BpNT.IAutoDataSet8 MyTbl;
            bool NewMainDataset = false;
            bool NewSubDataset = false;
            IFieldValue[] values;
            string adrNr = "";
            DateTime cobraTimeStamp = DateTime.MinValue;
            MyTbl = null;
            try
            {
                DebugOutput.writeln.Values(mainValues);
                DebugOutput.writeln.Values(subValues);
                // values is the set being written: the sub values when they are given, else the
                // main values.
                values = mainValues;
                if (subValues != null)
                {
                    values = subValues;
                    // New sub-record. With a main number, the empty sub-record slot under that
                    // address is opened. Without one, an empty sub-record creates the address and
                    // the sub-record together.
                    if (string.IsNullOrEmpty(subCustomerNumber))
                    {
                        MyTbl = null;
                        string SuchID = "";
                        if (!string.IsNullOrEmpty(mainCustomerNumber))
                        {
                            // The ID of the empty slot under the address is derived from the main
                            // number. Example: "X.5.7" has three parts and counts as main, so it
                            // gives "X.5.0.0". "X.5.7.2" has four parts and gives "X.5.7.0".
                            if (MainId(mainCustomerNumber))
                                SuchID = mainCustomerNumber.Remove(mainCustomerNumber.LastIndexOfAny(".".ToCharArray())) + ".0.0";
                            else
                                SuchID = mainCustomerNumber.Remove(mainCustomerNumber.LastIndexOfAny(".".ToCharArray())) + ".0";
                            MyTbl = BpApp(false).CreateDataSetFromId(SuchID);
                            // For records opened to append, EditDataset only reads the CRM time
                            // stamp for SetupLtzAendDat; its result is not checked.
                            EditDataset(MyTbl, values, ref cobraTimeStamp);
                            MyTbl.Append();
                            MyTbl.SetupLtzAendDat(cobraTimeStamp);
                            // The fields are written before FindWithModifyFields so that the
                            // appended record can be matched against existing ones. They are
                            // written again below on whichever record stays open.
                            WriteFields(MyTbl, values, ref adrNr);
                            string modifyId = "";
                            AutoSpecialHidden addModify = (AutoSpecialHidden)BpApp(false).GetSpecialObject(SpecialObjects.ADD_modify);
                            try
                            {
                                // If the ERP reports an existing record matching the modify
                                // fields, the append is dropped and that record is edited instead.
                                // modifyId then holds its ID.
                                if (addModify.FindWithModifyFields(MyTbl as AutoDataSet, 3, ref modifyId))
                                {
                                    MyTbl.Cancel();
                                    if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                                    MyTbl = null;
                                    MyTbl = BpApp(false).CreateDataSetFromId(modifyId);
                                    MyTbl.Edit();
                                    MyTbl.SetupLtzAendDat(cobraTimeStamp);
                                }
                            }
                            finally
                            {
                                if (Marshal.IsComObject(addModify)) Marshal.ReleaseComObject(addModify);
                                addModify = null;
                            }
                        }
                        else
                        {
                            SuchID = cEmptySubCustomer;
                            MyTbl = BpApp(false).CreateDataSetFromId(SuchID);
                            MyTbl.Append();
                            EditDataset(MyTbl, values, ref cobraTimeStamp);
                            MyTbl.SetupLtzAendDat(cobraTimeStamp);
                            // Without a main number, the new sub-record also counts as a new main
                            // record, so SetupNr and the main defaults below apply to it.
                            NewMainDataset = true;
                            WriteFields(MyTbl, values, ref adrNr);
                            string modifyId = "";
                            AutoSpecialHidden addModify = (AutoSpecialHidden)BpApp(false).GetSpecialObject(SpecialObjects.ADD_modify);
                            try
                            {
                                if (addModify.FindWithModifyFields(MyTbl as AutoDataSet, 3, ref modifyId))
                                {
                                    MyTbl.Cancel();
                                    if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                                    MyTbl = null;
                                    MyTbl = BpApp(false).CreateDataSetFromId(modifyId);
                                    MyTbl.Edit();
                                    MyTbl.SetupLtzAendDat(cobraTimeStamp);
                                }
                            }
                            finally
                            {
                                if (Marshal.IsComObject(addModify)) Marshal.ReleaseComObject(addModify);
                                addModify = null;
                            }
                        }
                        NewSubDataset = true;
                    }
                    else
                    {
                        MyTbl = BpApp(false).CreateDataSetFromId(subCustomerNumber);
                        // CreateDataSetFromId may return a record other than the one asked for.
                        // Only an exact IDString match is edited; otherwise a new record is
                        // appended.
                        if (MyTbl.IDString() == subCustomerNumber)
                        {
                            // An existing record is changed only when the CRM's LtzAend is later
                            // than the ERP's. Otherwise the method returns false with nothing
                            // written.
                            if (!EditDataset(MyTbl, values, ref cobraTimeStamp))
                            {
                                if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                                return false;
                            }
                            MyTbl.Edit();
                            MyTbl.SetupLtzAendDat(cobraTimeStamp);
                        }
                        else
                        {
                            if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                            MyTbl = null;
                            MyTbl = BpApp(false).CreateDataSetFromId(cEmptySubCustomer);
                            MyTbl.Append();
                            EditDataset(MyTbl, values, ref cobraTimeStamp);
                            MyTbl.SetupLtzAendDat(cobraTimeStamp);
                            // A sub number that does not match creates a new sub-record, and also
                            // a new main record when no main number is given.
                            if (string.IsNullOrEmpty(mainCustomerNumber))
                                NewMainDataset = true;
                            NewSubDataset = true;
                        }
                    }
                }
                else
                {
                    // Main record only. No number, or a number that does not match, appends a new
                    // main record; a match is edited under the same time-stamp rule.
                    if (string.IsNullOrEmpty(mainCustomerNumber))
                    {
                        MyTbl = null;
                        MyTbl = BpApp(false).CreateDataSetFromId(cEmptyCustomer);
                        MyTbl.Append();
                        EditDataset(MyTbl, values, ref cobraTimeStamp);
                        MyTbl.SetupLtzAendDat(cobraTimeStamp);
                        NewMainDataset = true;
                    }
                    else
                    {
                        MyTbl = BpApp(false).CreateDataSetFromId(mainCustomerNumber);
                        if (MyTbl.IDString() == mainCustomerNumber)
                        {
                            if (!EditDataset(MyTbl, values, ref cobraTimeStamp))
                            {
                                if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                                return false;
                            }
                            MyTbl.Edit();
                            MyTbl.SetupLtzAendDat(cobraTimeStamp);
                        }
                        else
                        {
                            if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                            MyTbl = null;
                            MyTbl = BpApp(false).CreateDataSetFromId(cEmptyCustomer);
                            MyTbl.Append();
                            EditDataset(MyTbl, values, ref cobraTimeStamp);
                            MyTbl.SetupLtzAendDat(cobraTimeStamp);
                            NewMainDataset = true;
                        }
                    }
                }

                // In tmEditBefore mode the user confirms first. "No" cancels the data set unposted
                // and returns false.
                if (mode == TransferMode.tmEditBefore)
                {
                    DialogResult myResult;
                    if (NewMainDataset | NewSubDataset)
                        myResult = System.Windows.Forms.MessageBox.Show("Wollen Sie die Adresse neu in büro+ anlegen?", "Datensatz übernehmen", MessageBoxButtons.YesNo);
                    else
                        myResult = System.Windows.Forms.MessageBox.Show("Wollen Sie die Adresse in büro+ ändern?", "Datensatz ändern", MessageBoxButtons.YesNo);
                    if (myResult == DialogResult.No)
                    {
                        MyTbl.Cancel();
                        if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                        return false;
                    }
                }
                IAutoField2 StdReKzField = null;
                IAutoField2 ReAnsNrField = null;
                IAutoField2 StdKzField = null;

                // The fields are written before SetupNr, because WriteFields picks up a given
                // AdrNr into adrNr, and SetupNr uses it for the new number.
                WriteFields(MyTbl, values, ref adrNr);
                if (NewMainDataset)
                    adrNr = MyTbl.SetupNr(adrNr);

                // New main records get Ans.StdReKz set and ReAnsNr set to 0. A new sub-record
                // under an existing address gets Ans.Asp.StdKz cleared. Missing fields are logged
                // and skipped.
                if (NewMainDataset)
                {
                    try
                    {
                        StdReKzField = MyTbl.Fields["Ans.StdReKz"];
                    }
                    catch (Exception e)
                    {
                        DebugOutput.writeln.Error(MyTbl.GetInfoString() + " Feld: Ans.StdReKz konnte in der NexT nicht gefunden werden.", e);
                    }
                    try
                    {
                        ReAnsNrField = MyTbl.Fields["ReAnsNr"];
                    }
                    catch (Exception e)
                    {
                        DebugOutput.writeln.Error(MyTbl.GetInfoString() + " Feld: ReAnsNr konnte in der NexT nicht gefunden werden.", e);
                    }
                    if (StdReKzField != null)
                        StdReKzField.AsBoolean = true;
                    if (ReAnsNrField != null)
                        ReAnsNrField.AsInteger = 0;
                }
                else
                    if (NewSubDataset)
                    {
                        StdKzField = null;
                        try
                        {
                            StdKzField = MyTbl.Fields["Ans.Asp.StdKz"];
                        }
                        catch (Exception e)
                        {
                            DebugOutput.writeln.Error(MyTbl.GetInfoString() + " Feld: Ans.Asp.StdKz konnte in der NexT nicht gefunden werden.", e);
                        }
                        if (StdKzField != null)
                            StdKzField.AsBoolean = false;
                    }

                bool bBack;

                try
                {
                    // A failed Post cancels the changes, shows the error together with the first
                    // main value, and returns false.
                    MyTbl.Post();
                    bBack = true;
                }
                catch (Exception exception)
                {
                    MyTbl.Cancel();
                    bBack = false;
                    DebugOutput.writeln.Logger("UpdateOrInsertCustomer Posten des Datasets fehl geschlagen.\r\n Fehlermeldung:\r\n " + exception.Message);
                    BpMessageBox.Show("Das übernehmen von Daten war nicht möglich.\r\nOftmals ist ein Datenwert fehlerhaft."+
                        "\r\nUpdateOrInsertCustomer verursachte bei microtechID "+ mainValues[0].Value+" einen Fehler:\r\n\r\n" + exception.Message);
                }

                if (NewMainDataset)
                {
                    // The new IDs go back through the ref parameters. When a main record and a
                    // sub-record were created together, IDString names the sub-record, so its last
                    // part is cut off for the main number. Example: "X.5.3.1" gives main "X.5.3"
                    // and sub "X.5.3.1".
                    mainCustomerNumber = MyTbl.IDString();
                    if (MainId(mainCustomerNumber) == false & NewSubDataset == true)
                        mainCustomerNumber = mainCustomerNumber.Remove(mainCustomerNumber.LastIndexOfAny(".".ToCharArray()));
                }
                if (NewSubDataset)
                    subCustomerNumber = MyTbl.IDString();

                if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                MyTbl = null;
                return bBack;
            }
            catch (Exception e)
            {
                // Any exception cancels and releases the open data set before the message is
                // shown, and the method returns false.
                if (MyTbl != null)
                {
                    MyTbl.Cancel();
                    if (Marshal.IsComObject(MyTbl)) Marshal.ReleaseComObject(MyTbl);
                    MyTbl = null;
                }
                DebugOutput.writeln.Logger("Beim übertragen von Daten ist ein Fehler aufgetreten.\r\n" + e.Message);
                BpMessageBox.Show("Beim übertragen von Daten ist ein Fehler aufgetreten.\r\nMeldung in UpdateOrInsertCustomer: \r\n" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the CRM values onto the ERP data set field by field, looked up by each field's
        /// Name. Fields marked IsSystem, or whose IsSystem throws, are skipped, and so are null
        /// values and field types not listed below. Values are parsed from their text, and a failed
        /// parse yields the type's default (false, DateTime.MinValue, 0). A field is assigned only
        /// when the new value differs.
        /// </summary>
        private static void WriteFields(BpNT.IAutoDataSet8 DataSet, IFieldValue[] Values, ref string DbNum)
        {
            for (int i = 0; i < Values.GetLength(0); i++)
            {
                IFieldMetaInformation MetaFields = Values[i];
                try
                {
                    if (MetaFields.IsSystem)
                        continue;
                }
                catch { continue; }

                IAutoField2 FieldObj = DataSet.Fields[MetaFields.Name];
                DebugOutput.writeln.Prog("Feld wird geschrieben: " + MetaFields.Name + " " + Values[i].Name+" Wert: "+Values[i].Value);

                if (Values[i].Value != null)
                {
                    switch (MetaFields.Type)
                    {
                        case FieldType.ebfBoolean:
                            bool b;
                            bool.TryParse("" + Values[i].Value, out b);
                            if (FieldObj.AsBoolean != b)
                                FieldObj.AsBoolean = b;
                            break;
                        case FieldType.ebfDateTime:
                            DateTime d;
                            DateTime.TryParse("" + Values[i].Value, out d);
                            if (FieldObj.AsDateTime != d)
                                FieldObj.AsDateTime = d;
                            break;
                        case FieldType.ebfDouble:
                            double f;
                            double.TryParse("" + Values[i].Value, out f);
                            if (FieldObj.AsFloat != f)
                                FieldObj.AsFloat = f;
                            break;
                        case FieldType.ebfLong:
                            int l;
                            int.TryParse("" + Values[i].Value, out l);
                            if (FieldObj.AsInteger != l)
                                FieldObj.AsInteger = l;
                            break;
                        case FieldType.ebfText:
                            try {
                                // A non-empty AdrNr is also returned through DbNum for SetupNr. An
                                // empty one leaves the switch without writing anything.
                                if (Values[i].Name == "AdrNr")
                                {
                                    if (string.IsNullOrEmpty(Values[i].Value.ToString()))
                                        break;
                                    DbNum = "" + Values[i].Value;
                                }
                                // Empty text is not written, so an empty CRM value leaves the ERP
                                // field unchanged. Write errors on text fields are swallowed.
                                if ("" + Values[i].Value != "")
                                    FieldObj.Text = "" + Values[i].Value; 
                            }
                            catch (Exception) { }
                            break;
                    }

                }

            }
        }

        /// <summary>
        /// Reads the CRM "LtzAend" into cobraTimeStamp and returns true only if it is later than the
        /// ERP's LtzAend. It returns false if either side lacks the field. An unparsable value
        /// throws.
        /// </summary>
        private bool EditDataset(BpNT.IAutoDataSet8 DataSet, IFieldValue[] Values, ref DateTime cobraTimeStamp)
        {
            IAutoField2 FieldObj;
            IFieldValue ValueObj = null;
            FieldObj = DataSet.Fields["LtzAend"];
            cobraTimeStamp = DateTime.MinValue;
            if (FieldObj == null)
                return false;

            for (int i = 0; i < Values.Length; i++)
                if (Values[i].Name == "LtzAend")
                {
                    ValueObj = Values[i];
                    break;
                }
            if (ValueObj == null)
                return false;
            cobraTimeStamp = DateTime.Parse(ValueObj.Value.ToString());
            // Strictly later: equal time stamps count as not newer, and the record is left as it
            // is.
            if (cobraTimeStamp > FieldObj.AsDateTime)
                return true;
            else
                return false;

        }

        /// <summary>
        /// Fewer than four non-empty dot parts mean a main ID. Example: "Adr.0.0" is a main ID, and
        /// "Adr.0.0.0" is not.
        /// </summary>
        private bool MainId(string mainCustomerNumber)
        {
            string[] parts = mainCustomerNumber.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 4)
                return false;
            return true;
        }

        public IErpSession CreateSession()
        {
            DebugOutput.writeln.Logger("CreateSession");
            // The connector serves as its own session, so session and binding share all state.
            return this;
        }

        public object CreateSubDataSource(string commandName, object values)
        {
            DebugOutput.writeln.Logger("CreateSubdataSource");
            // Handled like CreateDataSource, including the ID translation and the single retry.
            return CreateInternalDataSource(commandName);
        }

        public void ContextMenuItemClicked(CommandItem commandItem, object rowObject)
        {
            DebugOutput.writeln.Logger("ContextMenuItemClicked");
            // Every item runs the row's command, as a double click does.
            RowDoubleClick(rowObject);
        }

    }
}
