// Does Outlook's part for the add-in: creates Outlook with one account, loads the add-in the way VSTO does,
// loads its ribbon and calls the ribbon callback named on the command line.
// Usage: OutlookHost.exe <smtp> <Callback> [args...]   e.g.  OutlookHost.exe anna@example.com GetStatus
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using PlannerAddIn;

namespace OutlookHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var app = new Application(args[0]);
            var services = new ServiceContainer();
            services.AddService(typeof(Application), app);
            // The add-in reaches the Outlook application through this container, where the
            // application is registered under the Application type.
            var entry = (IEntryPoint)new ThisAddIn(new Microsoft.Office.Tools.Outlook.Factory(), services);
            entry.Initialize();
            entry.InitializeDataBindings();

            // The ribbon is fetched by the GUID of IRibbonExtensibility, after the data bindings
            // and before FinishInitialization, and the cast requires the add-in to return its
            // PlannerRibbon.
            var ribbon = (PlannerRibbon)entry.RequestService(typeof(IRibbonExtensibility).GUID);
            var xml = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));
            // Every element with an id counts as a control except item elements, so for example a
            // dropdown is listed but not its entries.
            var controls = xml.Descendants().Where(e => e.Attribute("id") != null && e.Name.LocalName != "item").ToList();
            Console.WriteLine("Ribbon controls: " + string.Join(" ", controls.Select(e => (string)e.Attribute("id"))));

            entry.FinishInitialization();
            ribbon.Ribbon_Load(new RibbonUI());

            var method = typeof(PlannerRibbon).GetMethod(args[1]);
            // The control chosen is the first one whose callback attribute (any attribute but id
            // and tag) names the method, such as getLabel="GetStatus"; First throws when no
            // control names it.
            var element = controls.First(e => e.Attributes().Any(a => a.Name != "id" && a.Name != "tag" && a.Value == args[1]));
            // Child ids are kept in document order, so an item id given on the command line maps
            // to its position.
            var items = element.Elements().Select(e => (string)e.Attribute("id")).ToList();
            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            values[0] = new RibbonControl { Id = (string)element.Attribute("id"), Context = app.ActiveExplorer() };
            for (var i = 1; i < parameters.Length; i++)
            {
                values[i] = i + 1 < args.Length
                    ? Convert.ChangeType(args[i + 1], parameters[i].ParameterType)
                    : items.IndexOf(args[2]);
            }

            // RibbonControl.ToString returns the id, so this prints, for example, Calling
            // OnSelect(btnPriority, high, 1).
            Console.WriteLine("Calling " + args[1] + "(" + string.Join(", ", values) + ")");
            var result = method.Invoke(ribbon, values);
            Console.WriteLine(method.ReturnType == typeof(void) ? "Returned" : "Returned " + (result ?? "null"));
        }
    }

    internal class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }

        public object Context { get; set; }

        public override string ToString() => Id;
    }

    /// <summary>
    /// Invalidation requests are only printed, so the output shows which controls the add-in asked
    /// to refresh.
    /// </summary>
    internal class RibbonUI : IRibbonUI
    {
        public void Invalidate() => Console.WriteLine("Invalidate()");

        public void InvalidateControl(string ControlID) => Console.WriteLine("InvalidateControl(" + ControlID + ")");
    }
}
