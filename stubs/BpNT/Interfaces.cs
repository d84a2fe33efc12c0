// Stand-in for the ERP's COM server: the automation interfaces that the connector calls.
using System;

namespace BpNT
{
    public enum SpecialObjects { ADD_modify }

    public interface IAutoApplication10
    {
        void Init(string appName, string key, string user, string password);
        void SelectMand(string mandant);
        void LogOff();
        string ExternalUserName { get; set; }
        string GetData(string query);
        string FunctionCall(string text);
        AutoDataSetInfos DataSetInfos { get; }
        AutoDataSet CreateDataSetFromId(string id);
        object GetSpecialObject(SpecialObjects kind);
    }

    public interface IAutoDataSet8
    {
        string Name { get; }
        AutoFields Fields { get; }
        void Append();
        void Edit();
        void Post();
        void Cancel();
        void SetupLtzAendDat(DateTime value);
        string SetupNr(string number);
        string IDString();
        string GetInfoString();
    }

    public interface IAutoField2
    {
        string Text { get; set; }
        bool AsBoolean { get; set; }
        int AsInteger { get; set; }
        double AsFloat { get; set; }
        DateTime AsDateTime { get; set; }
    }
}
