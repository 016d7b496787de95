/*
 * Tests LinkSetting and TreeLinkSetting, which keep parent and child task links in setting files
 * stored with a plan on the fixture server. The constructor gives TaskApi a session whose
 * SharePoint cookies are its Planner cookies. It also fills TaskApi's private static
 * SharePoint-details cache by reflection with the plan's group, as read from the server. Dispose
 * empties that cache and restores the fixture session, so other test classes start from the usual
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using Xunit;

namespace PlannerAddIn.Tests
{
    [Collection("PlannerServer")]
    public class LinkSettingTests : IDisposable
    {
        const string PlanId = "p-dev";
        /// <summary>
        /// The field is static, so the list set below stays in effect for every TaskApi call until
        /// Dispose sets it back to null.
        /// </summary>
        static readonly FieldInfo SharePointDetails = typeof(TaskApi).GetField("_planSharepointDetails", BindingFlags.NonPublic | BindingFlags.Static);
        readonly ServerFixture _server;

        public LinkSettingTests(ServerFixture server)
        {
            _server = server;
            TaskApi.WebSetting = WithSharePointCookies(server.WebSetting);
            // Mono cannot run Api.Get: the plan's SharePoint details are what TaskApi.GetUnifiedGroupForProject reads from the server.
            SharePointDetails.SetValue(null, new List<PlanSharePointDetails>
            {
                new PlanSharePointDetails { PlanDetail = new Plan { PlanId = PlanId, DisplayName = "Development" }, SharePointDetail = server.Get("api/plannerplans/" + PlanId).ToObject<UnifiedGroup>() }
            });
        }

        public void Dispose()
        {
            SharePointDetails.SetValue(null, null);
            TaskApi.WebSetting = _server.WebSetting;
        }

        static WebSetting WithSharePointCookies(WebSetting session)
        {
            // Copies the session but also uses its Planner cookie collection as the SharePoint
            // one, so setting-file calls carry the same sign-in.
            return new WebSetting { UrlPrefix = session.UrlPrefix, CookieCollection = session.CookieCollection, SharePointCookieCollection = session.CookieCollection, Name = session.Name, Email = session.Email };
        }

        [Fact]
        public void SubTaskLinksAreKeptInThePlansSettingFiles()
        {
            // A new tree id on each run keeps links saved by earlier runs in the same plan's file
            // out of the assertions, which filter on TreeId.
            var treeId = Guid.NewGuid().ToString();
            // Builds a three-level chain: t-root has no parent, t-a hangs under t-root, and t-b
            // hangs under t-a.
            LinkSetting.Save(PlanId, "t-root", treeId);
            LinkSetting.Save(PlanId, "t-a", "t-root", treeId);
            LinkSetting.Save(PlanId, "t-b", "t-a", treeId);

            var tree = TreeLinkSetting.GetTreeForThisTask(PlanId, "t-b").TaskLink;
            Assert.Equal("t-root", tree.TaskId);
            Assert.Equal("t-b", tree.ChildTasks.Single().ChildTasks.Single().TaskId);
            Assert.Equal("t-a", LinkSetting.Get(PlanId, "t-b").ParentTaskId);

            // Deleting the branch at t-a also removes its child t-b, as the next two assertions
            // show; only t-root keeps this tree id.
            TreeLinkSetting.DeleteTreeLinkSetting(PlanId, treeId, "t-root", "t-a");

            Assert.Equal(new[] { "t-root" }, LinkSetting.Load(PlanId).Where(l => l.TreeId == treeId).Select(l => l.NewTaskId));
            Assert.Empty(TreeLinkSetting.GetTreeForThisTask(PlanId, "t-root").TaskLink.ChildTasks);

            // Round-trips text with non-ASCII letters to check that the file's encoding survives
            // upload and download.
            TaskApi.UploadSettingFile(PlanId, "[\"Zoë Müller\"]", "Names.txt");
            Assert.Equal("[\"Zoë Müller\"]", TaskApi.GetSettingFile(PlanId, "Names.txt"));
        }

        [Fact]
        public void SettingFilesThatCannotBeReadOrWrittenFailTheCall()
        {
            // A second session, signed out on the server, whose cookies no longer authorize. The
            // fixture's own session stays valid for the other tests.
            var ended = _server.SignIn("anna@example.com");
            _server.Send(HttpMethod.Post, "api/signout", ended).EnsureSuccessStatusCode();
            TaskApi.WebSetting = WithSharePointCookies(ended);

            Assert.Throws<WebException>(() => LinkSetting.Load(PlanId));
            Assert.Throws<WebException>(() => TaskApi.UploadSettingFile(PlanId, "[]", "LinkSettings.txt"));
        }
    }
}
