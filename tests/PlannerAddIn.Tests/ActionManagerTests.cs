/*
 * Tests ActionManager's bulk actions against the shared PlannerServer fixture. A progress update
 * over one stored task and one task id the server does not have yields one result per task, in
 * input order, each with its own status and subject. The test also checks that the new
 * percentComplete reached the server. Setting the static ActionThreadCancelled flag makes
 * DeleteTasks return no results, and clearing it lets the same delete go through.
 */
using System.Collections.Generic;
using System.Linq;
using PlannerAddIn.Consent;
using PlannerAddIn.UI;
using Xunit;

namespace PlannerAddIn.Tests
{
    [Collection("PlannerServer")]
    public class ActionManagerTests
    {
        readonly ServerFixture _server;

        public ActionManagerTests(ServerFixture server)
        {
            _server = server;
            // TaskApi.WebSetting is static and other test classes replace it, so each test resets
            // it to the fixture's signed-in session.
            TaskApi.WebSetting = server.WebSetting;
        }

        [Fact]
        public void BulkActionsReportEachTaskAndStopWhenCancelled()
        {
            var task = TaskApi.AddTask(new TaskWrapper { title = "Print flyers", planId = "p-marketing", bucketId = "b-mkt-todo", percentComplete = 1 }).CurrentItem;
            var missing = new TaskWrapper { id = "no-such-task", title = "Gone", planId = "p-marketing" };
            var reported = new List<int>();

            ActionManager.ActionThreadCancelled = false;
            // Each task is set to 2 percent. The callback records the Count of what it is handed,
            // which the assertion below expects to be 1 after the first task and 2 after the
            // second.
            var results = ActionManager.UpdateProgress(new List<TaskWrapper> { task, missing }, 2, r => reported.Add(r.Count));

            Assert.Equal(new[] { "Progress updated", "Failed" }, results.Select(r => (string)r["Status"]));
            Assert.Equal(new[] { "Print flyers", "Gone" }, results.Select(r => (string)r["SubjectForThread"]));
            Assert.Equal(new[] { 1, 2 }, reported);
            // Reads the plan's tasks straight from the server, so the test checks the stored value
            // and not just the reported status.
            Assert.Equal(2, (int)_server.Get("api/plannertasks/plans/p-marketing")["Items"].First(t => (string)t["id"] == task.id)["percentComplete"]);

            // With the flag set no task is deleted, which leaves the task in place for the second
            // call to delete.
            ActionManager.ActionThreadCancelled = true;
            Assert.Empty(ActionManager.DeleteTasks(new List<TaskWrapper> { task }, null));
            ActionManager.ActionThreadCancelled = false;
            Assert.Equal("Deleted", (string)ActionManager.DeleteTasks(new List<TaskWrapper> { task }, null)[0]["Status"]);
        }
    }
}
