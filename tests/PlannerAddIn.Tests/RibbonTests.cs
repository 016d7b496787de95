using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;
using PlannerAddIn.Consent;
using Xunit;

namespace PlannerAddIn.Tests
{
    /// <summary>
    /// Tests PlannerRibbon without a server. Each test parses the Explorer custom UI XML and passes
    /// Ribbon_Load a do-nothing IRibbonUI. One test checks by reflection that each callback
    /// attribute names a public instance method with the signature Office expects for that
    /// attribute and control kind. Another checks a fixed list of control ids and the generated
    /// dropdown items. The rest check that GetStatus follows TaskApi.WebSetting and that GetImage
    /// finds images.
    /// </summary>
    public class RibbonTests : IDisposable
    {
        readonly PlannerRibbon _ribbon = new PlannerRibbon();
        readonly RibbonUI _ribbonUI = new RibbonUI();
        readonly XDocument _customUI;
        /// <summary>
        /// xUnit builds a new instance for each test, so this saves the static setting as it was
        /// before the test, and Dispose restores it.
        /// </summary>
        readonly WebSetting _webSetting = TaskApi.WebSetting;

        public RibbonTests()
        {
            _customUI = XDocument.Parse(_ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));
            _ribbon.Ribbon_Load(_ribbonUI);
        }

        public void Dispose()
        {
            TaskApi.WebSetting = _webSetting;
        }

        [Fact]
        public void CustomUICallbacksArePublicMethodsOfTheRightSignature()
        {
            var wrong = new List<string>();
            // Looks at every attribute of every element. The switch sets the expected parameter
            // types and return type from the attribute name and, for onAction, from the element
            // kind. Other attributes, such as id or label, are skipped.
            foreach (var attribute in _customUI.Descendants().SelectMany(e => e.Attributes()))
            {
                var kind = attribute.Parent.Name.LocalName;
                Type[] parameters;
                Type returns;
                switch (attribute.Name.LocalName)
                {
                    case "onLoad":
                        (parameters, returns) = (new[] { typeof(IRibbonUI) }, typeof(void));
                        break;
                    // A checkBox callback also receives the pressed state, and a dropDown callback
                    // the selected id and index. The plain onAction case below takes every other
                    // control kind.
                    case "onAction" when kind == "checkBox":
                        (parameters, returns) = (new[] { typeof(IRibbonControl), typeof(bool) }, typeof(void));
                        break;
                    case "onAction" when kind == "dropDown":
                        (parameters, returns) = (new[] { typeof(IRibbonControl), typeof(string), typeof(int) }, typeof(void));
                        break;
                    case "onAction":
                        (parameters, returns) = (new[] { typeof(IRibbonControl) }, typeof(void));
                        break;
                    case "getImage":
                        (parameters, returns) = (new[] { typeof(IRibbonControl) }, typeof(Image));
                        break;
                    case "getEnabled":
                    case "getVisible":
                    case "getPressed":
                        (parameters, returns) = (new[] { typeof(IRibbonControl) }, typeof(bool));
                        break;
                    case "getLabel":
                    case "getSelectedItemID":
                        (parameters, returns) = (new[] { typeof(IRibbonControl) }, typeof(string));
                        break;
                    case "getSelectedItemIndex":
                        (parameters, returns) = (new[] { typeof(IRibbonControl) }, typeof(int));
                        break;
                    default:
                        continue;
                }

                // Matching on exact parameter types means a public method with the right name but
                // a different signature yields null.
                var method = typeof(PlannerRibbon).GetMethod(attribute.Value, BindingFlags.Public | BindingFlags.Instance, null, parameters, null);
                // The return type may derive from the expected one, so a getImage method returning
                // Bitmap passes, since Bitmap derives from Image.
                if (method == null || !returns.IsAssignableFrom(method.ReturnType) || (returns == typeof(void)) != (method.ReturnType == typeof(void)))
                {
                    // Mismatches are collected rather than asserted one by one, so the failure
                    // lists all of them. Each entry reads like checkBox onAction="Name".
                    wrong.Add(kind + " " + attribute);
                }
            }

            Assert.Empty(wrong);
        }

        [Fact]
        public void CustomUIHasTheControlsAndItemsTheCodeNames()
        {
            // Elements without an id attribute give null and are dropped.
            var ids = _customUI.Descendants().Select(e => (string)e.Attribute("id")).Where(id => id != null).ToList();
            var named = new[]
            {
                "Support", "Feedback", "Sync", "CreateTask", "LinkEmailToTask", "ConvertEmailToPlannerTask", "ConvertTaskToPlannerTask",
                "signin", "signout", "ManagePlans", "AttachEmailToTask", "Settings", "CreateTaskWithThisText",
                "SetReminderTimeDD", "SetRemindNDaysBeforeDD", "SetReminderTypeDD", "Opt1", "Opt2"
            };
            // Except leaves only the names absent from the XML; repeated ids make no difference
            // here.
            Assert.Empty(named.Except(ids));

            var times = Items("SetReminderTimeDD").Select(e => (string)e.Attribute("id")).ToList();
            // Hour h maps to 12-hour ids: 0 to id12AM, 1 to id1AM, 12 to id12PM, 13 to id1PM, 23
            // to id11PM. The dropdown must hold exactly these 24 ids in this order.
            Assert.Equal(Enumerable.Range(0, 24).Select(h => "id" + (h % 12 == 0 ? 12 : h % 12) + (h < 12 ? "AM" : "PM")), times);

            var days = Items("SetRemindNDaysBeforeDD").Select(e => (string)e.Attribute("label")).ToList();
            // Only the labels after the first eleven items are checked, and they must be exactly
            // these four.
            Assert.Equal(new[] { "15 days", "30 days", "60 days", "90 days" }, days.Skip(11));
        }

        [Fact]
        public void ControlsAreEnabledBySignIn()
        {
            // With no setting, sign-in is enabled and CreateTask is disabled, while Support stays
            // enabled.
            TaskApi.WebSetting = null;
            Assert.True(_ribbon.GetStatus(Control("signin")));
            Assert.False(_ribbon.GetStatus(Control("CreateTask")));
            Assert.True(_ribbon.GetStatus(Control("Support")));

            // A setting holding only an address and an email is enough for the signed-in results
            // asserted below.
            TaskApi.WebSetting = new WebSetting { UrlPrefix = "http://127.0.0.1:5081/", Email = "anna@example.com" };
            Assert.False(_ribbon.GetStatus(Control("signin")));
            Assert.True(_ribbon.GetStatus(Control("CreateTask")));
        }

        [Fact]
        public void ImagesComeFromTheResources()
        {
            Assert.NotNull(_ribbon.GetImage(Control("Support")));
            // Images are looked up for the tab as well as for a button.
            Assert.NotNull(_ribbon.GetImage(Control("PlannerTab")));
        }

        IEnumerable<XElement> Items(string dropDownId)
        {
            // Single throws if the dropdown id is missing or repeated, which fails the calling
            // test.
            return _customUI.Descendants().Single(e => (string)e.Attribute("id") == dropDownId).Elements();
        }

        static IRibbonControl Control(string id)
        {
            return new RibbonControl { Id = id };
        }

        /// <summary>
        /// Carries only an id, which is all the status and image callbacks are given here.
        /// </summary>
        class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }

            public object Context { get; set; }
        }

        /// <summary>
        /// Invalidation does nothing, so callbacks that refresh the ribbon have no effect in these
        /// tests.
        /// </summary>
        class RibbonUI : IRibbonUI
        {
            public void Invalidate()
            {
            }

            public void InvalidateControl(string ControlID)
            {
            }
        }
    }
}
