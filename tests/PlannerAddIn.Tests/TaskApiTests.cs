using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using Xunit;

namespace PlannerAddIn.Tests
{
    [Collection("PlannerServer")]
    public class TaskApiTests
    {
        const string PlanId = "p-marketing";
        readonly ServerFixture _server;

        public TaskApiTests(ServerFixture server)
        {
            _server = server;
            TaskApi.WebSetting = server.WebSetting;
        }

        TaskWrapper NewTask(string title)
        {
            // Each test makes its own task, so tests do not depend on each other's data.
            return TaskApi.AddTask(new TaskWrapper { title = title, planId = PlanId, bucketId = "b-mkt-todo", percentComplete = 1 }).CurrentItem;
        }

        JToken ServerTask(string id)
        {
            var tasks = _server.Get("api/plannertasks/plans/" + PlanId);
            // Completed tasks are listed apart under CompletedItems, so both lists are searched.
            return tasks["Items"].Concat(tasks["CompletedItems"]).FirstOrDefault(t => (string)t["id"] == id);
        }

        [Fact]
        public void AddUpdateAndDeleteChangeTheTasksOnTheServer()
        {
            var added = NewTask("Book venue");
            Assert.Equal("Book venue", (string)ServerTask(added.id)["title"]);
            // The creator is the fixture's signed-in user.
            Assert.Equal("u-anna", (string)ServerTask(added.id)["createdBy"]);

            // A JSON round trip gives a deep copy, so "added" keeps the old values UpdateTask
            // compares against.
            var updated = JsonConvert.DeserializeObject<TaskWrapper>(JsonConvert.SerializeObject(added));
            updated.title = "Book a bigger venue";
            updated.percentComplete = 3;
            // The first update of a new task gives ItemVersion 2.
            Assert.Equal(2, TaskApi.UpdateTask(added, updated).ChangeList.ItemVersion);
            var stored = ServerTask(added.id);
            Assert.Equal("Book a bigger venue", (string)stored["title"]);
            Assert.Equal(3, (int)stored["percentComplete"]);
            // At percentComplete 3 the server stores a completion time.
            Assert.NotNull((string)stored["completedDateTime"]);

            Assert.Equal("Deleted", TaskApi.DeleteTask(updated)["Result"]);
            Assert.Null(ServerTask(added.id));
        }

        [Fact]
        public void TaskDetailsRoundTripNotesAndChecklist()
        {
            var task = NewTask("Write the brief");
            var original = Assert.Single(TaskApi.GetTaskDetails(new List<string> { task.id }));
            Assert.Equal(PlanId, original.planId);
            // A new task's notes are an empty string, not null.
            Assert.Equal("", original.Notes);
            Assert.Empty(original.Checklist);

            var updated = new TaskDetails
            {
                Id = task.id,
                Notes = "Two pages, no more.",
                Checklist = new Dictionary<string, Checklist> { ["c1"] = new Checklist { Id = "c1", TaskId = task.id, Title = "Outline", Completed = true, OrderHint = "1" } }
            };
            TaskApi.UpdateTaskDetails(original, updated, task);

            var stored = Assert.Single(TaskApi.GetTaskDetails(new List<string> { task.id }));
            Assert.Equal("Two pages, no more.", stored.Notes);
            var item = Assert.Single(stored.Checklist);
            Assert.Equal("c1", item.Key);
            Assert.Equal("Outline", item.Value.Title);
            Assert.True(item.Value.Completed);
        }

        [Fact]
        public void EditingOnlyALinksTextUpdatesThatAttachment()
        {
            var task = NewTask("Collect quotes");
            var details = Assert.Single(TaskApi.GetTaskDetails(new List<string> { task.id }));
            TaskApi.UpdateTaskDetailsAttachment(details, new Attachment { Name = "Quote", Url = "https://example.com/quote.pdf", Type = "documentation" });

            // The edit keeps the Url and changes only the Name. It must replace the attachment,
            // not add a second, as the Single below requires.
            TaskApi.UpdateEditedTaskDetailsAttachments(details, new Attachment { Name = "Signed quote", Url = "https://example.com/quote.pdf", Type = "documentation" });

            var attachment = Assert.Single(Assert.Single(TaskApi.GetTaskDetails(new List<string> { task.id })).Attachments);
            Assert.Equal("Signed quote", attachment.Name);
        }

        [Fact]
        public void PlanIdsAreResolvedForTheUsersGroupsOnly()
        {
            // A group the user is not in is left out, not mapped to null.
            var plans = TaskApi.GetPlanIdsForThisGroupIds(new List<string> { "g-marketing", "g-dev", "g-elsewhere" });

            Assert.Equal(new Dictionary<string, string> { ["g-marketing"] = "p-marketing", ["g-dev"] = "p-dev" }, plans);
        }

        [Fact]
        public void UserDetailsAreFoundByIdOrEmail()
        {
            // Ids and emails can be mixed. Sorting by DisplayName makes the assertions independent
            // of answer order.
            var users = TaskApi.GetUserDetails(new List<string> { "u-ben", "carla@example.com" }).OrderBy(u => u.DisplayName).ToList();

            Assert.Equal(new[] { "Ben Okafor", "Carla Ruiz" }, users.Select(u => u.DisplayName));
            Assert.Equal(new[] { "ben@example.com", "carla@example.com" }, users.Select(u => u.Email));
            Assert.Equal("u-ben", users[0].Id);
        }

        [Fact]
        public void PostedCommentIsStoredInTheTasksConversation()
        {
            var task = NewTask("Review the copy");

            TaskApi.PostComment(new Comment { taskId = task.id, newPost = new Post { Body = new MailBody { Content = "Looks good", ContentType = "text" } } });

            var post = Assert.Single((JArray)_server.Get("api/plannertasks/" + task.id + "/conversation/posts"));
            Assert.Equal("Looks good", (string)post["Body"]["Content"]);
            Assert.Equal("anna@example.com", (string)post["Sender"]["EmailAddress"]["Address"]);
            Assert.Equal((string)ServerTask(task.id)["conversationThreadId"], (string)post["ConversationThreadId"]);
        }

        [Fact]
        public void CallsOfAnEndedSessionOrWithAForgedTokenFailAsUnauthorized()
        {
            // A separate session is ended, so the fixture's own session stays live.
            var ended = _server.SignIn("anna@example.com");
            _server.Send(HttpMethod.Post, "api/signout", ended).EnsureSuccessStatusCode();
            var ids = JsonConvert.SerializeObject(new Dictionary<string, List<string>> { { "ids", new List<string> { "u-ben" } } });

            // Assert.Throws needs the exact type: an unauthorized answer surfaces as a plain
            // Exception with the message "Unauthorized".
            var ex = Assert.Throws<Exception>(() => Api.Post<List<UserDetails>>(ended.CookieCollection, ended.UrlPrefix + "api/userdetails/bulk", ended.Name, ids));
            Assert.Equal("Unauthorized", ex.Message);
            // suppressException turns the same failure into a null result.
            Assert.Null(Api.Put<Dictionary<string, string>>(ended.CookieCollection, ended.UrlPrefix + "api/plans/groups", "{\"groupIds\":[\"g-dev\"]}", suppressException: true));

            var live = _server.WebSetting;
            // A valid cookie with a forged token is still rejected, and the task must survive.
            ex = Assert.Throws<Exception>(() => Api.Delete<Dictionary<string, string>>(live.CookieCollection, live.UrlPrefix + "api/plannertasks", "forged", "{\"id\":\"t-launch\"}"));
            Assert.Equal("Unauthorized", ex.Message);
            Assert.NotNull(ServerTask("t-launch"));
        }

        [Fact]
        public void SuccessfulAnswersWithoutContentGiveTheDefaultValue()
        {
            // Port 0 picks a free port, which is released again for HttpListener to take.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task.Run(() =>
                {
                    // Serves exactly the two calls below; a third would never be answered.
                    for (var i = 0; i < 2; i++)
                    {
                        var context = listener.GetContext();
                        // A 204 answer has no body, which Put and Delete must turn into null.
                        context.Response.StatusCode = (int)HttpStatusCode.NoContent;
                        context.Response.Close();
                    }
                });

                Assert.Null(Api.Put<AddTaskResult>(null, url + "api/plannertasks", "{}", "token"));
                Assert.Null(Api.Delete<Dictionary<string, string>>(null, url + "api/plannertasks", "token", "{}"));
            }
        }
    }
}
