using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using Xunit;

namespace PlannerAddIn.Tests
{
    public class RibbonTests : IDisposable
    {
        readonly PlannerRibbon _ribbon = new PlannerRibbon();
        readonly RibbonUI _ribbonUI = new RibbonUI();
        readonly XDocument _customUI;
        readonly WebSetting _webSetting = TaskApi.WebSetting;
        readonly bool _syncToAppointment = ProductSetting.SyncToAppointment;
        readonly bool _syncToTaskReminder = ProductSetting.SyncToTaskReminder;
        readonly string _remindWithStartOrDueDate = ProductSetting.RemindWithStartOrDueDate;
        readonly int _remindNDaysBefore = ProductSetting.RemindNDaysBefore;
        readonly string _reminderTime = ProductSetting.ReminderTime;

        public RibbonTests()
        {
            _customUI = XDocument.Parse(_ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));
            _ribbon.Ribbon_Load(_ribbonUI);
        }

        public void Dispose()
        {
            TaskApi.WebSetting = _webSetting;
            ProductSetting.SyncToAppointment = _syncToAppointment;
            ProductSetting.SyncToTaskReminder = _syncToTaskReminder;
            ProductSetting.RemindWithStartOrDueDate = _remindWithStartOrDueDate;
            ProductSetting.RemindNDaysBefore = _remindNDaysBefore;
            ProductSetting.ReminderTime = _reminderTime;
        }

        [Fact]
        public void CustomUICallbacksArePublicMethodsOfTheRightSignature()
        {
            var wrong = new List<string>();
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

                var method = typeof(PlannerRibbon).GetMethod(attribute.Value, BindingFlags.Public | BindingFlags.Instance, null, parameters, null);
                if (method == null || !returns.IsAssignableFrom(method.ReturnType) || (returns == typeof(void)) != (method.ReturnType == typeof(void)))
                {
                    wrong.Add(kind + " " + attribute);
                }
            }

            Assert.Empty(wrong);
        }

        [Fact]
        public void CustomUIHasTheControlsAndItemsTheCodeNames()
        {
            var ids = _customUI.Descendants().Select(e => (string)e.Attribute("id")).Where(id => id != null).ToList();
            var named = new[]
            {
                "Support", "Feedback", "Sync", "CreateTask", "LinkEmailToTask", "ConvertEmailToPlannerTask", "ConvertTaskToPlannerTask",
                "signin", "signout", "ManagePlans", "AttachEmailToTask", "Settings", "CreateTaskWithThisText",
                "SetReminderTimeDD", "SetRemindNDaysBeforeDD", "SetReminderTypeDD", "Opt1", "Opt2"
            };
            Assert.Empty(named.Except(ids));

            var times = Items("SetReminderTimeDD").Select(e => (string)e.Attribute("id")).ToList();
            Assert.Equal(Enumerable.Range(0, 24).Select(h => "id" + (h % 12 == 0 ? 12 : h % 12) + (h < 12 ? "AM" : "PM")), times);

            var days = Items("SetRemindNDaysBeforeDD").Select(e => (string)e.Attribute("label")).ToList();
            Assert.Equal(new[] { "15 days", "30 days", "60 days", "90 days" }, days.Skip(11));
        }

        [Fact]
        public void ReminderTypeIsStoredAndReadBack()
        {
            _ribbon.SetReminderType(Control("SetReminderTypeDD"), "Opt2", 1);
            Assert.Equal("Opt2", _ribbon.GetSelectedReminderType(Control("SetReminderTypeDD")));

            _ribbon.SetReminderType(Control("SetReminderTypeDD"), "Opt1", 0);
            Assert.Equal("Opt1", _ribbon.GetSelectedReminderType(Control("SetReminderTypeDD")));
        }

        [Theory]
        [InlineData(10, 10)]
        [InlineData(11, 15)]
        [InlineData(12, 30)]
        [InlineData(13, 60)]
        [InlineData(14, 90)]
        public void DaysBeforeIsStoredAndReadBack(int index, int days)
        {
            _ribbon.SetRemindBeforeDays(Control("SetRemindNDaysBeforeDD"), "Days" + days, index);

            Assert.Equal(days, ProductSetting.RemindNDaysBefore);
            Assert.Equal(index, _ribbon.GetSelectedRemindBeforeDays(Control("SetRemindNDaysBeforeDD")));
        }

        [Fact]
        public void ReminderTimeIsStoredAndReadBack()
        {
            var items = Items("SetReminderTimeDD").Select(e => (string)e.Attribute("id")).ToList();
            foreach (var id in items)
            {
                _ribbon.SetReminderTime(Control("SetReminderTimeDD"), id, items.IndexOf(id));
                Assert.Equal(id, _ribbon.GetReminderTime(Control("SetReminderTimeDD")));
            }
        }

        [Fact]
        public void SyncToCalendarIsStoredAndReadBack()
        {
            _ribbon.AddAppointment(Control("SyncToAppointment"), true);
            Assert.True(_ribbon.IsSyncToAppointment(Control("SyncToAppointment")));

            _ribbon.AddAppointment(Control("SyncToAppointment"), false);
            Assert.False(_ribbon.IsSyncToAppointment(Control("SyncToAppointment")));
        }

        [Fact]
        public void RemindersAreStoredAndReadBackAndRefreshTheReminderDropDowns()
        {
            _ribbon.AddReminder(Control("SyncToReminder"), true);
            Assert.True(_ribbon.IsSyncToReminder(Control("SyncToReminder")));
            Assert.Equal(new[] { "SetReminderTimeDD", "SetRemindNDaysBeforeDD", "SetReminderTypeDD" }, _ribbonUI.Invalidated);

            _ribbon.AddReminder(Control("SyncToReminder"), false);
            Assert.False(_ribbon.IsSyncToReminder(Control("SyncToReminder")));
        }

        [Fact]
        public void ControlsAreEnabledBySignIn()
        {
            TaskApi.WebSetting = null;
            Assert.True(_ribbon.GetStatus(Control("signin")));
            Assert.False(_ribbon.GetStatus(Control("CreateTask")));
            Assert.True(_ribbon.GetStatus(Control("Support")));

            TaskApi.WebSetting = new WebSetting { UrlPrefix = "http://127.0.0.1:5081/", Email = "anna@example.com" };
            Assert.False(_ribbon.GetStatus(Control("signin")));
            Assert.True(_ribbon.GetStatus(Control("CreateTask")));
        }

        [Fact]
        public void ReminderDropDownsAreEnabledBySignInAndReminders()
        {
            ProductSetting.SyncToTaskReminder = true;
            TaskApi.WebSetting = null;
            Assert.False(_ribbon.GetReminderStatus(Control("SetReminderTimeDD")));

            TaskApi.WebSetting = new WebSetting { UrlPrefix = "http://127.0.0.1:5081/", Email = "anna@example.com" };
            Assert.True(_ribbon.GetReminderStatus(Control("SetReminderTimeDD")));

            ProductSetting.SyncToTaskReminder = false;
            Assert.False(_ribbon.GetReminderStatus(Control("SetReminderTimeDD")));
        }

        [Fact]
        public void LicenseLabelShowsTheLicenseStatus()
        {
            Assert.True(_ribbon.GetLicenseMessageVisibility(Control("LicenseMessage")));
            Assert.Equal(ProductSetting.GetLicenseStatus(), _ribbon.GetLicenseMessage(Control("LicenseMessage")));
            Assert.NotEmpty(_ribbon.GetLicenseMessage(Control("LicenseMessage")));
        }

        [Fact]
        public void ImagesComeFromTheResources()
        {
            Assert.NotNull(_ribbon.GetImage(Control("Support")));
            Assert.NotNull(_ribbon.GetImage(Control("PlannerTab")));
        }

        IEnumerable<XElement> Items(string dropDownId)
        {
            return _customUI.Descendants().Single(e => (string)e.Attribute("id") == dropDownId).Elements();
        }

        static IRibbonControl Control(string id)
        {
            return new RibbonControl { Id = id };
        }

        class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }

            public object Context { get; set; }
        }

        class RibbonUI : IRibbonUI
        {
            public readonly List<string> Invalidated = new List<string>();

            public void Invalidate()
            {
                Invalidated.Add("");
            }

            public void InvalidateControl(string ControlID)
            {
                Invalidated.Add(ControlID);
            }
        }
    }
}
