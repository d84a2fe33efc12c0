// Stand-in for the CRM host's interface assembly (Cobra.ErpConnectBL): the field mapping that
// BpNTConnector proposes. Plain data holders, no logic.
namespace Cobra.ErpConnectBL.Configuration
{
    public class FieldLink
    {
        public string CobraFieldName { get; set; }
        public string ErpFieldName { get; set; }
        public bool Override { get; set; }
        public bool IsIdent { get; set; }
    }

    public class FieldMapping
    {
        public FieldLink[] Mappings { get; set; }
    }
}
