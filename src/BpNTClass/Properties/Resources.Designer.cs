namespace BpNTClass.Properties
{
    /// <summary>
    /// The command images of Resources.resx (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("BpNTClass.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap OpenErpSystem { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("OpenErpSystem"); } }
        internal static global::System.Drawing.Bitmap ShowCustomer { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("ShowCustomer"); } }
        internal static global::System.Drawing.Bitmap Adr1Neu { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("Adr1Neu"); } }
        internal static global::System.Drawing.Bitmap AdrXNeu { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("AdrXNeu"); } }
        internal static global::System.Drawing.Bitmap CreateReceipt { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("CreateReceipt"); } }
        internal static global::System.Drawing.Bitmap QueryCustomers { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("QueryCustomers"); } }
        internal static global::System.Drawing.Bitmap Einsehen { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("Einsehen"); } }
    }
}
