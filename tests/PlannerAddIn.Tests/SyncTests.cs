using System;
using System.Collections.Generic;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using Xunit;

namespace PlannerAddIn.Tests
{
    public class SyncTests
    {
        [Fact]
        public void SyncedTaskCarriesThePlannerTask()
        {
            var ti = Outlook.NewTask();
            var tw = new TaskWrapper
            {
                id = "t1", title = "Launch", planId = "p1", Version = 3, percentComplete = 3,
                startDateTime = new DateTime(2026, 5, 4, 12, 0, 0, DateTimeKind.Utc),
                dueDateTime = new DateTime(2026, 5, 8, 12, 0, 0, DateTimeKind.Utc),
                appliedCategories = new List<int> { 0, 2 }
            };

            ti.SetTaskItemUsingWrapper(tw);

            Assert.Equal("Launch", ti.Subject);
            Assert.Equal(new DateTime(2026, 5, 4), ti.StartDate);
            Assert.Equal(new DateTime(2026, 5, 8), ti.DueDate);
            Assert.Equal(100, ti.PercentComplete);
            Assert.Equal("Category1,Category3", ti.Categories);
            Assert.Equal("t1", ti.GetString(ProductSetting.UserDefinedField_Id));
            Assert.Equal("3", ti.GetString(ProductSetting.UserDefinedField_Checksum));
        }
    }
}
