// Stand-in for the CRM host's interface assembly (Cobra.ErpConnectBL): only the members that
// BpNTConnector implements or calls. Interfaces and plain data holders, no logic.
using System;
using System.Collections.Generic;
using System.Drawing;
using Cobra.ErpConnectBL.Configuration;

namespace Cobra.ErpConnectBL.Interfaces
{
    public enum FieldType { ebfText, ebfLong, ebfDouble, ebfDateTime, ebfBoolean }

    public enum TransferMode { tmEditBefore, tmInsertBefore, tmSilent }

    public enum ErpSupports
    {
        SupportsGetCurrentNextID,
        SupportsGetCurrentSubRecords,
        SupportsShowCustomer,
        SupportsModificationTimeStamp,
        SupportsSubRecordsOnExport
    }

    public enum ErpCommand { OpenErpSystem, ShowCustomer, TransferCustomer, TransferAllCustomers, CreateReceipt, QueryCustomers }

    public enum ButtonStyle { Button }

    public interface IFieldMetaInformation
    {
        string Name { get; }
        bool IsSystem { get; }
        FieldType Type { get; }
    }

    public interface IFieldValue : IFieldMetaInformation
    {
        object Value { get; }
    }

    public interface IErpBinding
    {
        ErpCompany Bind();
        IErpSession CreateSession();
    }

    public interface IErpConfigEx
    {
        bool ShowConfigExForm(IntPtr parentWindow);
        string ActiveConfigutaion { get; set; }
    }

    public interface IErpSession : IDisposable
    {
        void Login(ErpCompany companyToOpen, string cobraUser);
        string ToolbarName { get; }
        string NavPaneDirectoryName { get; }
        ErpCommandItem[] SupportedCommands { get; }
        bool Supports(ErpSupports support);
        int Count { get; }
        FieldMapping FieldMappingSuggestion { get; }
        IEnumerable<IFieldMetaInformation> AdressMetaInfo { get; }
        IFieldMetaInformation PrimaryKeyFieldName { get; }
        IFieldMetaInformation TimeStampFieldName { get; }
        string[] AdressTypes { get; }
        bool Open(IEnumerable<IFieldMetaInformation> recordFields);
        bool Open(IEnumerable<IFieldMetaInformation> recordFields, DateTime from);
        bool Open(IEnumerable<IFieldMetaInformation> recordFields, string[] AdressTypes);
        bool Open(IEnumerable<IFieldMetaInformation> recordFields, DateTime from, string[] AdressTypes);
        IFieldValue[] Next();
        IFieldValue[][] GetCurrentSubRecords(IFieldValue[] mainRecordValues);
        bool UpdateOrInsertCustomer(ref string mainCustomerNumber, IFieldValue[] mainValues, ref string subCustomerNumber, IFieldValue[] subValues, TransferMode mode);
        void OpenErpSystem();
        void ShowCustomer(string customerNumber);
        void CreateReceipt(string customerNumber);
        string[] QueryCustomers();
        object CreateDataSource(string commandName);
        CommandItem[] GetContextMenuForRow(object rowObject);
        void ContextMenuItemClicked(CommandItem commandItem, object rowObject);
        void RowDoubleClick(object rowObject);
    }

    public class ErpCompany
    {
        public ErpCompany(string name, string connectionInfo)
        {
            Name = name;
            ConnectionInfo = connectionInfo;
        }

        public string Name { get; private set; }
        public string ConnectionInfo { get; private set; }
    }

    public class CommandItem
    {
        public CommandItem(string name, string caption) : this(name, caption, null) { }

        public CommandItem(string name, string caption, Image image)
        {
            Name = name;
            Caption = caption;
            Image = image;
        }

        public string Name { get; private set; }
        public string Caption { get; set; }
        public Image Image { get; private set; }
    }

    public class ToolbarItem
    {
        public ButtonStyle ButtonStyle { get; set; }
        public int Position { get; set; }
        public bool BeginGroup { get; set; }
    }

    public class MenuInfo
    {
        public enum MenuXPosition { ebGlobalToolbar }

        public MenuXPosition PostionX { get; set; }
        public int PostionY { get; set; }
    }

    public class ErpCommandItem : CommandItem
    {
        public ErpCommandItem(ErpCommand command, string caption) : this(command, caption, null) { }

        public ErpCommandItem(ErpCommand command, string caption, Image image) : base(command.ToString(), caption, image)
        {
            ToolbarItem = new ToolbarItem();
            MenuInfo = new MenuInfo();
        }

        public string InfoText { get; set; }
        public string ToolTipText { get; set; }
        public ToolbarItem ToolbarItem { get; private set; }
        public MenuInfo MenuInfo { get; private set; }
    }
}
