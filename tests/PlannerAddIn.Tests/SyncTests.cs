using System;
using System.Collections.Generic;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using Xunit;

namespace PlannerAddIn.Tests
{
    public class SyncTests
    {
        private static TaskWrapper Launch()
        {
            return new TaskWrapper
            {
                id = "t1", title = "Launch", planId = "p1", Version = 3, percentComplete = 1,
                startDateTime = new DateTime(2026, 5, 4, 12, 0, 0, DateTimeKind.Utc),
                dueDateTime = new DateTime(2026, 5, 8, 12, 0, 0, DateTimeKind.Utc),
                appliedCategories = new List<int> { 0, 2 }
            };
        }

        [Fact]
        public void SyncedTaskCarriesThePlannerTask()
        {
            var ti = Outlook.NewTask();
            var tw = Launch();
            tw.percentComplete = 3;

            ti.SetTaskItemUsingWrapper(tw);

            Assert.Equal("Launch", ti.Subject);
            Assert.Equal(new DateTime(2026, 5, 4), ti.StartDate);
            Assert.Equal(new DateTime(2026, 5, 8), ti.DueDate);
            Assert.Equal(100, ti.PercentComplete);
            Assert.Equal("Category1,Category3", ti.Categories);
            Assert.Equal("t1", ti.GetString(ProductSetting.UserDefinedField_Id));
            Assert.Equal("3", ti.GetString(ProductSetting.UserDefinedField_Checksum));
        }

        [Fact]
        public void ReminderFollowsTheRibbonSettings()
        {
            var ribbon = new PlannerRibbon();
            ProductSetting.SyncToTaskReminder = true;
            ribbon.SetRemindBeforeDays(null, null, 12);
            ribbon.SetReminderTime(null, "id9AM", 9);
            var ti = Outlook.NewTask();

            ribbon.SetReminderType(null, "Opt2", 1);
            ti.SetTaskItemUsingWrapper(Launch());
            Assert.True(ti.ReminderSet);
            Assert.Equal(new DateTime(2026, 4, 8, 9, 0, 0), ti.ReminderTime);

            ribbon.SetReminderType(null, "Opt1", 0);
            ribbon.SetReminderTime(null, "id12PM", 12);
            ti = Outlook.NewTask();
            ti.SetTaskItemUsingWrapper(Launch());
            Assert.Equal(new DateTime(2026, 4, 4, 12, 0, 0), ti.ReminderTime);
        }

        [Fact]
        public void PlannerLabelsReplaceTheOldOnesAndKeepTheUsers()
        {
            var ti = Outlook.NewTask();
            ti.Categories = "Personal,Category2";
            var tw = Launch();
            ti.SetTaskItemUsingWrapper(tw);
            Assert.Equal("Personal,Category1,Category3", ti.Categories);

            tw.appliedCategories = new List<int>();
            ti.SetTaskItemUsingWrapper(tw);
            Assert.Equal("Personal", ti.Categories);

            var appointment = Outlook.NewAppointment();
            tw.appliedCategories = new List<int> { 0 };
            tw.percentComplete = 3;
            Sync.SetAppointmentItemUsingWrapper(appointment, tw);
            Sync.SetAppointmentItemUsingWrapper(appointment, tw);
            Assert.Equal("Category1,Completed", appointment.Categories);
            Assert.False(appointment.ReminderSet);
        }

        [Fact]
        public void EditedOutlookTaskUploadsItsChanges()
        {
            var ti = Outlook.NewTask();
            var tw = Launch();
            ti.SetTaskItemUsingWrapper(tw);
            Assert.Null(ti.GetConsentTaskWrapper4Upload(tw));

            ti.Subject = "Launch v2";
            ti.DueDate = new DateTime(2026, 5, 15);
            ti.PercentComplete = 50;
            ti.Categories = "Category2,Personal";
            var upload = ti.GetConsentTaskWrapper4Upload(tw);

            Assert.Equal("Launch v2", upload.title);
            Assert.Equal(new DateTime(2026, 5, 15), upload.dueDateTime.Value.Date);
            Assert.Equal(2, upload.percentComplete);
            Assert.Equal(new List<int> { 1 }, upload.appliedCategories);
            Assert.Equal("t1", upload.id);
        }
    }
}
