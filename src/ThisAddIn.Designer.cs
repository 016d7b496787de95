using System;
using System.Diagnostics;

namespace PlannerAddIn
{
    public sealed partial class ThisAddIn
    {
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        internal Microsoft.Office.Interop.Outlook.Application Application;

        [DebuggerNonUserCode]
        public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, IServiceProvider serviceProvider) :
            base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        [DebuggerNonUserCode]
        protected override Microsoft.Office.Tools.Outlook.FormRegionCollectionManager CreateFormRegionCollectionManager()
        {
            return Globals.FormRegions = new ThisFormRegionCollection();
        }
    }

    internal sealed partial class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }

        internal static Microsoft.Office.Tools.Outlook.Factory Factory { get; set; }

        internal static ThisFormRegionCollection FormRegions { get; set; }
    }

    internal sealed partial class ThisFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionManager
    {
        internal new WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector] =>
            new WindowFormRegionCollection(base[inspector]);
    }
}
