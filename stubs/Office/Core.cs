// Stands in for the Office ribbon interfaces (Microsoft.Office.Core): the add-in implements IRibbonExtensibility;
// Office hands the add-in an IRibbonUI on load and an IRibbonControl with each callback.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComVisible(true)]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    [ComVisible(true)]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    public interface IRibbonUI
    {
        void Invalidate();

        void InvalidateControl(string ControlID);
    }

    /// <summary>
    /// Unlike Office's IRibbonControl, this has no Tag.
    /// </summary>
    [ComVisible(true)]
    [Guid("000C0395-0000-0000-C000-000000000046")]
    public interface IRibbonControl
    {
        string Id { get; }

        object Context { get; }
    }
}
