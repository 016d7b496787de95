/*
 * Wraps the sign-in state and the HTTP calls this add-in makes to a task and plan back end, plus
 * reading and writing files on a group's SharePoint site. All the static members share one
 * WebSetting. Most API methods first call SetWebSettingIfNull, which, when no setting exists,
 * shows sign-in dialogs on an STA thread under SignInLock; the method then sends its request with
 * the setting's cookies and URL prefix. When a call fails with an authorization error, the method
 * clears the setting, signs in again through ResetWebSetting and repeats the request once. Plan
 * lists and per-plan SharePoint details are cached in static lists after the first fetch, and the
 * settings-file methods need the SharePoint cookies that LoadWebSettingsForSharepoint gathers.
 */
using Newtonsoft.Json;
using PlannerAddIn.BE;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using log4net;

namespace PlannerAddIn.Consent
{
    /// <summary>
    /// Has no instance state: every member is static, so the sign-in setting and the caches are
    /// shared by all callers in the process.
    /// </summary>
    internal class TaskApi : Api
    {
        #region Fields

        /// <summary>
        /// The logger is named after the declaring type, found by reflection on the current method,
        /// so every method here logs under the TaskApi name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The current session; its CookieCollection, UrlPrefix, Name, Email and
        /// SharePointCookieCollection members are read here. Null means signed out. It is public
        /// and only LoadWebSettings assigns it under a lock, so any code may replace it at any
        /// time.
        /// </summary>
        public static WebSetting WebSetting;
        /// <summary>
        /// Once true, LoadWebSettings fails at once without showing a dialog: it throws
        /// PlannerNotLoaded, or returns false when exceptions are suppressed. Only SignIn and
        /// SignOut set it back to false.
        /// </summary>
        static bool _neverTryAgain;
        /// <summary>
        /// Serializes LoadWebSettings, so two threads that both find WebSetting null do not each
        /// open sign-in dialogs.
        /// </summary>
        static readonly object SignInLock = new object();
        /// <summary>
        /// Guards the check-and-refill of _plans in GetAllPlans.
        /// </summary>
        static readonly object PlanLock = new object();
        /// <summary>
        /// Cached result of GetPlans. It is null until the first GetAllPlans call and is replaced
        /// when that method is called with force set to true.
        /// </summary>
        static List<Plan> _plans;
        /// <summary>
        /// Per-plan cache of plan and site details, filled by GetSharePointDetailForPlan. No lock
        /// guards it, and nothing in this class removes entries.
        /// </summary>
        static List<PlanSharePointDetails> _planSharepointDetails;
        #endregion

        #region Methods

        /// <summary>
        /// NoInlining, set on each method here, keeps every method as its own frame on the call
        /// stack. IsSignedIn only checks that a setting object exists and sends no request, so an
        /// expired session still counts as signed in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSignedIn()
        {
            Log.Info("");
            return WebSetting != null;
        }

        /// <summary>
        /// Cheap guard called at the top of most API methods. It returns true at once when a
        /// setting exists; otherwise it runs the full load. With suppressException false, a failed
        /// load throws instead of returning false, and every caller in this class ignores the
        /// return value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetWebSettingIfNull(bool suppressException = false)
        {
            Log.Info("");
            if (WebSetting != null)
            {
                return true;
            }

            return LoadWebSettings(suppressException);
        }

        /// <summary>
        /// Used by the retry path after an authorization error. Clearing WebSetting first stops
        /// LoadWebSettings from taking its early return, so it shows sign-in dialogs again unless
        /// _neverTryAgain is set. The returned setting may be null when suppressException is true
        /// and the load failed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static WebSetting ResetWebSetting(bool suppressException = false)
        {
            Log.Info("");
            WebSetting = null;
            LoadWebSettings(suppressException);
            return WebSetting;
        }

        /// <summary>
        /// Does the sign-in under SignInLock. Load runs on a new thread set to STA, the apartment
        /// state WPF UI requires, and this thread waits for it with Join. After the wait the method
        /// refreshes the ribbon, fails when no setting came back, and checks the setting's e-mail
        /// against ProductSetting.IsLicensedUser.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool LoadWebSettings(bool suppressException = false)
        {
            Log.Info("");
            lock (SignInLock)
            {
                // Checked again inside the lock: a thread that waited while another thread signed
                // in returns true here without showing a second dialog.
                if (WebSetting != null)
                {
                    return true;
                }

                if (_neverTryAgain)
                {
                    Log.Info("_neverTryAgain");
                    if (suppressException)
                    {
                        return false;
                    }

                    // Thrown for every call after the flag has been set, until SignIn or SignOut
                    // clears it.
                    throw new Exception(Messages.PlannerNotLoaded);
                }

                try
                {
                    var thread = new Thread(Load);
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    // Timeout.InfiniteTimeSpan makes Join wait until Load returns, however long
                    // the user keeps its dialogs open.
                    if (!thread.Join(Timeout.InfiniteTimeSpan))
                    {
                        thread.Abort();
                        _neverTryAgain = true;
                        Log.Error("Login window not appear after 30 sec");
                    }
                    // The ribbon is refreshed before the null check, so it shows the new state
                    // whether or not sign-in succeeded.
                    PlannerRibbon.RefreshRibbon();
                    if (WebSetting == null)
                    {
                        // Reached when every dialog in Load closed without a setting, or when Load
                        // logged and swallowed an exception.
                        throw new Exception(Messages.PlannerNotLoaded);
                    }

                    // An unlicensed user is signed out, which clears WebSetting and shows another
                    // dialog. The ribbon then gets the license message and a message box is shown.
                    // The method still returns true below, with WebSetting now null.
                    if (!ProductSetting.IsLicensedUser(WebSetting.Email))
                    {
                        SignOut();
                        PlannerRibbon._licenseMessage = Messages.OrganizationWithValidLicense;
                        PlannerRibbon.RefreshRibbon();
                        MessageBox.Show(Messages.OrganizationWithValidLicense, Messages.licenseMessageHeader, MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    return true;
                }
                catch (Exception)
                {
                    // Any failure in this block, including the PlannerNotLoaded thrown above,
                    // becomes false when suppressException is true; otherwise it is rethrown
                    // unchanged.
                    if (suppressException)
                    {
                        return false;
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Runs on the STA thread started by LoadWebSettings. It shows up to three sign-in dialogs
        /// in turn and stops at the first that yields a setting; the attempts differ only in their
        /// log label. If all three close without a setting, WebSetting stays null. Exceptions are
        /// logged and swallowed, because an exception escaping a thread's start method would end
        /// the process.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Load()
        {
            try
            {
                Log.Info("loadDynamicsCrm");
                var signin = new Signin();
                signin.ShowDialog();
                if (signin.WebSetting != null)
                {
                    WebSetting = signin.WebSetting;
                    return;
                }

                Log.Info("loadOffice365");
                signin = new Signin();
                signin.ShowDialog();
                if (signin.WebSetting != null)
                {
                    WebSetting = signin.WebSetting;
                    return;
                }

                Log.Info("loadOnline");
                signin = new Signin();
                signin.ShowDialog();
                if (signin.WebSetting == null)
                {
                    return;
                }

                WebSetting = signin.WebSetting;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Explicit sign-in on the calling thread. It clears the setting and the flag, shows a
        /// Signin(true) dialog and stores whatever the dialog returns. If that is null,
        /// SetWebSettingIfNull runs the normal load path (STA thread, up to three more dialogs) and
        /// throws PlannerNotLoaded if that fails too.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SignIn()
        {
            Log.Info("");
            WebSetting = null;
            _neverTryAgain = false;
            var signin = new Signin(true);
            signin.ShowDialog();
            WebSetting = signin.WebSetting;
            SetWebSettingIfNull();
        }

        /// <summary>
        /// Clears the setting and the flag so the next API call signs in afresh, then shows a
        /// Signin(false) dialog whose result is not read. The _plans and _planSharepointDetails
        /// caches are left as they are.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SignOut()
        {
            Log.Info("");
            WebSetting = null;
            _neverTryAgain = false;
            var signin = new Signin(false);
            signin.ShowDialog();
        }

        /// <summary>
        /// Fetches one plan's tasks. planId defaults to an empty string, which leaves the URL
        /// ending in "plans/".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TasksWrapper GetTasks(string planId = "")
        {
            Log.Info(planId);
            SetWebSettingIfNull();
            try
            {
                return Get<TasksWrapper>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/plans/" + planId);
            }
            catch (Exception ex)
            {
                // Retry rule shared by the API methods below. A message containing "401" or
                // "Unauthorized", or an exception whose exact type is UnauthorizedAccessException
                // (subclasses do not match), triggers ResetWebSetting and one identical request.
                // Any error from that second request propagates. Other exceptions are rethrown as
                // they are.
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<TasksWrapper>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/plans/" + planId);
                }
                throw;
            }
        }

        /// <summary>
        /// Sends the same request as GetTasks but flattens the response into one list: Items first,
        /// then CompletedItems. A null wrapper or null parts give an empty list, never null. For
        /// example, 3 open and 2 completed items give a list of 5, with the open items at indices 0
        /// to 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<TaskWrapper> GetAllTasks(string planId = "")
        {
            Log.Info(planId);
            var tasks = new List<TaskWrapper>();
            SetWebSettingIfNull();

            TasksWrapper taskswrapper;
            try
            {
                taskswrapper = Get<TasksWrapper>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/plans/" + planId);

            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    taskswrapper = Get<TasksWrapper>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/plans/" + planId);
                }
                else
                {
                    throw;
                }
            }

            if (taskswrapper != null)
            {
                if (taskswrapper.Items != null && taskswrapper.Items.Count > 0)
                {
                    tasks.AddRange(taskswrapper.Items);
                }
                if (taskswrapper.CompletedItems != null && taskswrapper.CompletedItems.Count > 0)
                {
                    tasks.AddRange(taskswrapper.CompletedItems);
                }
            }
            return tasks;
        }

        /// <summary>
        /// A null planId throws before any sign-in; an empty one is accepted. Returns a new wrapper
        /// with Buckets sorted by orderHint, highest first. A null response gives a wrapper with
        /// null Buckets and Groups and Success false, rather than null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BucketsWrapper GetBuckets(string planId)
        {
            Log.Info(planId);
            if (planId == null)
            {
                throw new ArgumentNullException("planId");
            }
            SetWebSettingIfNull();
            try
            {
                var bucketswrapper = Get<BucketsWrapper>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannerBuckets/plans/" + planId);
                // OrderByDescending is a stable sort, so buckets with equal orderHint keep the
                // order in which they were received.
                var buckets = bucketswrapper?.Buckets?.OrderByDescending(a => a.orderHint).ToList();
                return new BucketsWrapper { Buckets = buckets, Success = bucketswrapper?.Success ?? false, Groups = bucketswrapper?.Groups };
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<BucketsWrapper>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannerBuckets/plans/" + planId);
                }
                throw;
            }
        }

        /// <summary>
        /// A null bucket throws before any sign-in or request. Log.Info is given the object itself,
        /// so what is logged depends on how log4net renders it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BucketWrapper AddBucket(BucketWrapper newBucket)
        {
            Log.Info(newBucket);
            if (newBucket == null)
            {
                throw new ArgumentNullException("newBucket");
            }
            SetWebSettingIfNull();

            try
            {
                return Post<BucketWrapper>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannerBuckets",
                    WebSetting.Name, JsonConvert.SerializeObject(newBucket));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Post<BucketWrapper>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannerBuckets",
                        WebSetting.Name, JsonConvert.SerializeObject(newBucket));
                }
                throw;
            }
        }

        /// <summary>
        /// isFavourite picks the query value: true sends "filtertype=2", false sends
        /// "filtertype=1". This method uses the subscribedgroups endpoint, unlike the two group
        /// methods below.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Groups GetGroups(bool isFavourite)
        {
            Log.Info(isFavourite);
            SetWebSettingIfNull();
            try
            {
                return Get<Groups>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/subscribedgroups?filtertype=" + (isFavourite ? "2" : "1"));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<Groups>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/subscribedgroups?filtertype=" + (isFavourite ? "2" : "1"));
                }
                throw;
            }
        }

        /// <summary>
        /// Makes the same filtertype choice as GetGroups, but on the groups endpoint with
        /// count=1000&amp;skip=0 fixed; no further pages are requested.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Groups GetGroupsForCurrentUser(bool isFavourite)
        {
            Log.Info(isFavourite);
            SetWebSettingIfNull();
            try
            {
                return Get<Groups>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/groups?filtertype=" + (isFavourite ? "2" : "1") + "&count=1000&skip=0");
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<Groups>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/groups?filtertype=" + (isFavourite ? "2" : "1") + "&count=1000&skip=0");
                }
                throw;
            }
        }

        /// <summary>
        /// Uses the same groups endpoint with no filtertype, only count=1000&amp;skip=0. GetPlans
        /// uses this list to add groups that are not already in the two filtered lists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Groups GetGroupsWithoutFavoritesForCurrentUser()
        {
            Log.Info("");
            SetWebSettingIfNull();
            try
            {
                return Get<Groups>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/groups?count=1000&skip=0");
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<Groups>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/groups?count=1000&skip=0");
                }
                throw;
            }
        }

        /// <summary>
        /// An empty groupId is rejected the same way as a null one, with ArgumentNullException. The
        /// response is requested as an ImageSource through the same Get helper the JSON calls use.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ImageSource GetGroupPhoto(string groupId)
        {
            Log.Info(groupId);
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentNullException("groupId");
            }

            SetWebSettingIfNull();
            try
            {
                return Get<ImageSource>
                    (WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/group/img/" + groupId);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<ImageSource>
                        (WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/group/img/" + groupId);
                }
                throw;
            }
        }

        /// <summary>
        /// Sends all group ids in one PUT, wrapped in a ResolveGroupInput. It returns the
        /// dictionary the server sends back, which GetPlans reads as group id to plan id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<string, string> GetPlanIdsForThisGroupIds(List<string> groupId)
        {
            Log.Info(groupId);
            SetWebSettingIfNull();

            try
            {
                return Put<Dictionary<string, string>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plans/groups",
                                                                    JsonConvert.SerializeObject(new ResolveGroupInput { groupIds = groupId }));

            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Put<Dictionary<string, string>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plans/groups",
                                                                    JsonConvert.SerializeObject(new ResolveGroupInput { groupIds = groupId }));
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the cached plan list, fetching it under PlanLock when the cache is empty or
        /// force is true. The list is returned after the lock is released, so all callers share the
        /// same List instance. A later forced refresh replaces the field, not a list a caller
        /// already holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Plan> GetAllPlans(bool force = false)
        {
            Log.Info(force);
            lock (PlanLock)
            {
                if (_plans == null || force)
                {
                    _plans = GetPlans();
                }
            }
            return _plans;
        }

        /// <summary>
        /// Builds plans from three group queries. Favourite and non-favourite groups are appended
        /// as they come; groups from the unfiltered list are added only if their Id is not yet
        /// present. For example, favourites {A}, others {B} and all {A, B, C} give A, B, C. With no
        /// groups at all, it returns an empty list and skips the PUT.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static List<Plan> GetPlans()
        {
            Log.Info("");
            var plans = new List<Plan>();
            var groups = new List<Group>();
            Groups grpsFav = GetGroupsForCurrentUser(true);
            Groups grps = GetGroupsForCurrentUser(false);
            Groups allgrps = GetGroupsWithoutFavoritesForCurrentUser();
            if (grpsFav != null && grpsFav.groups.Count > 0)
            {
                groups.AddRange(grpsFav.groups);
            }
            if (grps != null && grps.groups.Count > 0)
            {
                groups.AddRange(grps.groups);
            }
            if (allgrps != null && allgrps.groups.Count > 0)
            {
                foreach (var grp in allgrps.groups)
                {
                    // Only this third list is deduplicated, so a group returned by both filtered
                    // queries would appear twice.
                    if (!groups.Any(a => a.Id.Equals(grp.Id)))
                    {
                        groups.Add(grp);
                    }
                }
            }
            if (groups.Count <= 0)
            {
                return plans;
            }

            // One PUT resolves every group id at once, rather than one request per group.
            var planIdsForGroups = GetPlanIdsForThisGroupIds(groups.Select(a => a.Id).ToList());

            // Each group becomes a Plan with its display name. FirstOrDefault on a dictionary with
            // no matching key yields a default pair whose Value is null.
            plans.AddRange(groups.Select(grp => new Plan
            {
                DisplayName = grp.DisplayName,
                GroupId = grp.Id,
                PlanId = planIdsForGroups.FirstOrDefault(a => a.Key.Equals(grp.Id)).Value
            }));
            // Groups that got no plan id, with PlanId null as above, are dropped here.
            return plans.Where(x => x.PlanId != null).ToList();
        }

        /// <summary>
        /// Looks up or caches one entry per plan, holding plan data from GetAllPlans and site data
        /// from GetUnifiedGroupForProject. Entries are matched by PlanDetail.PlanId. When planId is
        /// not among the cached plans, the stored entry has a null PlanDetail and never matches, so
        /// the method returns null and adds another such entry on each later call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PlanSharePointDetails GetSharePointDetailForPlan(string planId)
        {
            Log.Info(planId);
            // Both branches build the same entry; this one also creates the list on the first
            // call.
            if (_planSharepointDetails == null)
            {
                _planSharepointDetails = new List<PlanSharePointDetails>
                {
                    new PlanSharePointDetails
                    {
                        PlanDetail = GetAllPlans()?.Where(a => a.PlanId == planId).FirstOrDefault(),
                        SharePointDetail = GetUnifiedGroupForProject(planId)
                    }
                };
            }
            else
            {
                if (!_planSharepointDetails.Any(a => a.PlanDetail?.PlanId == planId))
                {
                    _planSharepointDetails.Add(new PlanSharePointDetails
                    {
                        PlanDetail = GetAllPlans()?.Where(a => a.PlanId == planId).FirstOrDefault(),
                        SharePointDetail = GetUnifiedGroupForProject(planId)
                    });
                }
            }

            return _planSharepointDetails.Where(a => a.PlanDetail?.PlanId == planId).FirstOrDefault();
        }

        /// <summary>
        /// Fetches details for many tasks in one PUT whose body maps "taskIds" to the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<TaskDetails> GetTaskDetails(List<string> taskIds)
        {
            Log.Info(taskIds);
            SetWebSettingIfNull();
            try
            {
                return Put<List<TaskDetails>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details",
                    JsonConvert.SerializeObject(new Dictionary<string, List<string>>
                    {{"taskIds", taskIds}}));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Put<List<TaskDetails>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details",
                    JsonConvert.SerializeObject(new Dictionary<string, List<string>>
                    {{"taskIds", taskIds}}));
                }
                throw;
            }
        }

        /// <summary>
        /// Creates a task by posting a body that maps "task" to the task. task must be non-null,
        /// because its title is logged before anything else.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AddTaskResult AddTask(TaskWrapper task)
        {
            Log.Info(task.title);
            SetWebSettingIfNull();
            try
            {
                return Post<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks",
                    WebSetting.Name, JsonConvert.SerializeObject(new Dictionary<string, TaskWrapper> { { "task", task } }));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Post<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks",
                    WebSetting.Name, JsonConvert.SerializeObject(new Dictionary<string, TaskWrapper> { { "task", task } }));
                }
                throw;
            }
        }

        /// <summary>
        /// Sends the original details, the updated details and the task together in one PUT, so the
        /// server receives both versions. Unlike the attachment calls below, the URL ends in
        /// "details/".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AddTaskResult UpdateTaskDetails(TaskDetails originalTaskDetails, TaskDetails updatedTaskDetails, TaskWrapper task)
        {
            Log.Info(updatedTaskDetails.Id);
            SetWebSettingIfNull();

            try
            {
                return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details/",
                    JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTaskDetails", originalTaskDetails }, { "updatedTaskDetails", updatedTaskDetails }, { "task", task } }), WebSetting.Name);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details/",
                    JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTaskDetails", originalTaskDetails }, { "updatedTaskDetails", updatedTaskDetails }, { "task", task } }), WebSetting.Name);
                }
                throw;
            }
        }

        /// <summary>
        /// Uses the same details endpoint. The body carries only originalTaskDetails and
        /// updatedAttachment, with no oldAttachmentUrl key. updatedAttachment must be non-null,
        /// because its Url is logged first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AddTaskResult UpdateTaskDetailsAttachment(TaskDetails originalTaskDetails, Attachment updatedAttachment)
        {
            Log.Info(updatedAttachment.Url);
            SetWebSettingIfNull();
            try
            {
                return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details",
                    JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTaskDetails", originalTaskDetails }, { "updatedAttachment", updatedAttachment } }), WebSetting.Name);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details",
                        JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTaskDetails", originalTaskDetails }, { "updatedAttachment", updatedAttachment } }), WebSetting.Name);
                }
                throw;
            }
        }

        /// <summary>
        /// Adds oldAttachmentUrl to the body. When it is left at its null default, Newtonsoft's
        /// default settings write it as a JSON null under that key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AddTaskResult UpdateEditedTaskDetailsAttachments(TaskDetails currentDetailsItem, Attachment updatedAttachment, string oldAttachmentUrl = null)
        {
            Log.Info(updatedAttachment.Url);
            SetWebSettingIfNull();
            try
            {
                return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details",
                    JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTaskDetails", currentDetailsItem }, { "oldAttachmentUrl", oldAttachmentUrl }, { "updatedAttachment", updatedAttachment } }), WebSetting.Name);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details",
                        JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTaskDetails", currentDetailsItem }, { "oldAttachmentUrl", oldAttachmentUrl }, { "updatedAttachment", updatedAttachment } }), WebSetting.Name);
                }
                throw;
            }
        }

        /// <summary>
        /// Reads WebSetting directly, without SetWebSettingIfNull and with no retry, so a session
        /// must already exist. FileInfo.Name keeps only the last part of the path, e.g.
        /// "docs\report.pdf" gives "report.pdf". The URL ends in "&amp;fileName=", and the name and
        /// the full path are passed to Upload separately.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AddAttachmentResult UploadTaskAttachment(string filePath, string taskId, string groupId)
        {
            Log.Info(filePath);
            var fileName = new FileInfo(filePath).Name;
            return Upload<AddAttachmentResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/" + taskId + "/attachments?groupId=" + groupId + "&fileName=", fileName, filePath, WebSetting.Name);
        }

        /// <summary>
        /// Removal goes through the same details PUT: oldAttachmentUrl names the attachment, and
        /// updatedAttachment is sent explicitly as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AddTaskResult DeleteTaskDetailsAttachment(TaskDetails originalTaskDetails, string attachmentUrl)
        {

            Log.Info(attachmentUrl);
            SetWebSettingIfNull();

            try
            {
                return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details",
                    JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTaskDetails", originalTaskDetails }, { "oldAttachmentUrl", attachmentUrl }, { "updatedAttachment", null } }), WebSetting.Name);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/details",
                    JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTaskDetails", originalTaskDetails }, { "oldAttachmentUrl", attachmentUrl } }), WebSetting.Name);
                }
                throw;
            }
        }

        /// <summary>
        /// Sends both the original and the updated task in one PUT to the tasks endpoint.
        /// updatedTask must be non-null, because its id is logged first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AddTaskResult UpdateTask(TaskWrapper originalTask, TaskWrapper updatedTask)
        {
            Log.Info(updatedTask.id);
            SetWebSettingIfNull();
            try
            {
                return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks",
                    JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTask", originalTask }, { "updatedTask", updatedTask } }), WebSetting.Name);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Put<AddTaskResult>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks",
                    JsonConvert.SerializeObject(new Dictionary<string, object> { { "originalTask", originalTask }, { "updatedTask", updatedTask } }), WebSetting.Name);
                }
                throw;
            }
        }

        /// <summary>
        /// Sends the whole serialized task as the body of a DELETE request and returns the response
        /// as a string dictionary.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<string, string> DeleteTask(TaskWrapper task)
        {
            Log.Info(task.id);
            SetWebSettingIfNull();
            try
            {
                return Delete<Dictionary<string, string>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks",
                    WebSetting.Name, JsonConvert.SerializeObject(task));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Delete<Dictionary<string, string>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks",
                        WebSetting.Name, JsonConvert.SerializeObject(task));
                }
                throw;
            }
        }

        /// <summary>
        /// Resolves many user ids in one POST whose body maps "ids" to the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<UserDetails> GetUserDetails(List<string> userIds)
        {
            Log.Info(userIds);
            SetWebSettingIfNull();
            try
            {
                return Post<List<UserDetails>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/userdetails/bulk",
                    WebSetting.Name, JsonConvert.SerializeObject(new Dictionary<string, List<string>>
                    {{"ids", userIds}}));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Post<List<UserDetails>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/userdetails/bulk",
                        WebSetting.Name, JsonConvert.SerializeObject(new Dictionary<string, List<string>>
                        {{"ids", userIds}}));
                }
                throw;
            }
        }

        /// <summary>
        /// Lists a plan's users with count=1000&amp;skip=0 fixed; no later pages are requested.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<UserDetails> GetProjectUsers(string planId)
        {
            Log.Info(planId);
            SetWebSettingIfNull();

            try
            {
                return Get<List<UserDetails>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/planneruser/plans/" + planId + "/users?count=1000&skip=0");
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<List<UserDetails>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/planneruser/plans/" + planId + "/users?count=1000&skip=0");
                }
                throw;
            }
        }


        /// <summary>
        /// Reads the same "api/plannerplans/" URL as GetUnifiedGroupForProject; only the type the
        /// response is deserialized into differs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ProjectDetails GetProjectDetails(string planId)
        {
            Log.Info(planId);
            SetWebSettingIfNull();

            try
            {
                return Get<ProjectDetails>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannerplans/" + planId);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<ProjectDetails>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannerplans/" + planId);
                }
                throw;
            }
        }

        /// <summary>
        /// Posts the serialized comment and returns the response as an untyped object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object PostComment(Comment comment)
        {
            Log.Info("");
            SetWebSettingIfNull();

            try
            {
                return
                    Post<object>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/conversations/posts", WebSetting.Name,
                        JsonConvert.SerializeObject(comment));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Post<object>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/conversations/posts", WebSetting.Name,
                        JsonConvert.SerializeObject(comment));
                }
                throw;
            }
        }

        /// <summary>
        /// taskId goes in the path, and the thread id and plan id go in the query. Only the thread
        /// id is logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<Post> GetPosts(string taskId, string conversationThreadId, string planId)
        {
            Log.Info(conversationThreadId);
            SetWebSettingIfNull();

            try
            {
                return
                    Get<IEnumerable<Post>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/" + taskId + "/conversation/posts?conversationThreadId=" + conversationThreadId + "&planId=" + planId);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<IEnumerable<Post>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannertasks/" + taskId + "/conversation/posts?conversationThreadId=" + conversationThreadId + "&planId=" + planId);
                }
                throw;
            }
        }

        /// <summary>
        /// Reads the signed-in user's own details from "api/me".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CurrentUserDetails GetCurrentUserDetails()
        {
            Log.Info("");
            SetWebSettingIfNull();

            try
            {
                return Get<CurrentUserDetails>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/me");
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return Get<CurrentUserDetails>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/me");
                }
                throw;
            }
        }

        /// <summary>
        /// First needs the plan's site URL, which costs an extra GetUnifiedGroupForProject request,
        /// and returns null rather than an empty list when there is none. A null folderId becomes
        /// an empty value in the query, giving "folderId=&amp;siteUrl=".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Attachment> GetGroupDocuments(string groupId, string planId, string folderId = null)
        {
            Log.Info(groupId);
            SetWebSettingIfNull();
            var unifiedGroup = GetUnifiedGroupForProject(planId);

            if (unifiedGroup == null || string.IsNullOrEmpty(unifiedGroup.SharepointSiteWorkLoadUrl))
            {
                return null;
            }
            Log.Info(unifiedGroup.SharepointSiteWorkLoadUrl);

            try
            {
                return
                        Get<List<Attachment>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/groups/" + groupId + "/groupDocuments?folderId=" + folderId + "&siteUrl=" + unifiedGroup.SharepointSiteWorkLoadUrl);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return
                        Get<List<Attachment>>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/groups/" + groupId + "/groupDocuments?folderId=" + folderId + "&siteUrl=" + unifiedGroup.SharepointSiteWorkLoadUrl);
                }
                throw;
            }
        }

        /// <summary>
        /// Deserializes the plan endpoint into UnifiedGroup, whose SharepointSiteWorkLoadUrl and
        /// OtherWorkLoads the SharePoint methods read. The result is not cached here;
        /// GetSharePointDetailForPlan caches it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UnifiedGroup GetUnifiedGroupForProject(string planId)
        {
            Log.Info(planId);
            SetWebSettingIfNull();

            try
            {
                return
                       Get<UnifiedGroup>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannerplans/" + planId);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized") || ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    ResetWebSetting();
                    return
                        Get<UnifiedGroup>(WebSetting.CookieCollection, WebSetting.UrlPrefix + "api/plannerplans/" + planId);
                }
                throw;
            }
        }

        /// <summary>
        /// Writes a text file into the folder of the plan group's OneNote workload on SharePoint.
        /// Before any request, two checks throw user-facing messages: one when the plan has no site
        /// URL, one when there is no usable OneNote workload URL. The upload POSTs to
        /// _api/contextinfo for a form digest, then POSTs the file with that digest in
        /// X-RequestDigest. WebSetting.SharePointCookieCollection must already be filled, as
        /// LoadWebSettingsForSharepoint does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UploadSettingFile(string planId, string input, string fileName)
        {
            Log.Info(planId);
            var planSharepointDetail = GetSharePointDetailForPlan(planId);

            if (planSharepointDetail == null || planSharepointDetail.SharePointDetail == null || string.IsNullOrEmpty(planSharepointDetail.SharePointDetail.SharepointSiteWorkLoadUrl))
            {
                Log.Error(planSharepointDetail);
                throw new Exception(string.Format(Messages.No_SP_For_Group, planSharepointDetail?.PlanDetail.DisplayName));
            }

            // Fails when OtherWorkLoads is null, when no entry is named OneNote (ignoring case),
            // or when the first such entry has an empty WorkLoadUrl.
            if (planSharepointDetail.SharePointDetail.OtherWorkLoads == null || !planSharepointDetail.SharePointDetail.OtherWorkLoads.Any(a => a.WorkLoadName.Equals("OneNote", StringComparison.OrdinalIgnoreCase)) || string.IsNullOrEmpty(planSharepointDetail.SharePointDetail.OtherWorkLoads.Where(a => a.WorkLoadName.Equals("OneNote", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().WorkLoadUrl))
            {
                Log.Error(planSharepointDetail);
                throw new Exception(string.Format(Messages.No_Notebook_For_group, planSharepointDetail.PlanDetail.DisplayName));
            }
            try
            {
                var name = "open-notebook/";
                var notebookUrl = planSharepointDetail.SharePointDetail.OtherWorkLoads.Where(a => a.WorkLoadName.Equals("OneNote", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().WorkLoadUrl;
                // The folder path is everything after "open-notebook/" in the workload URL, e.g.
                // ".../open-notebook/Shared Documents/Team Notebook" gives "Shared Documents/Team
                // Notebook". If the marker is missing, IndexOf returns -1 and the substring starts
                // at character 13 of the URL.
                var index = notebookUrl.IndexOf(name);
                var cleanPath = notebookUrl.Substring(index + name.Length);

                // The contextinfo POST has an empty body (ContentLength 0) and asks for verbose
                // OData JSON, so the reply has the d.GetContextWebInformation.FormDigestValue path
                // read below.
                var req1 = (HttpWebRequest)WebRequest.Create(planSharepointDetail.SharePointDetail.SharepointSiteWorkLoadUrl + "_api/contextinfo");
                req1.ContentType = "application/json;odata=verbose";
                req1.ContentLength = 0;
                req1.Accept = "application/json;odata=verbose";
                req1.Method = "POST";
                req1.UserAgent = "NWebsec/2.2";
                var cookieCollection = WebSetting.SharePointCookieCollection;
                // Each request gets a fresh CookieContainer filled from the same SharePoint cookie
                // collection, so cookies set by the first response are not sent with the second
                // request.
                req1.CookieContainer = new CookieContainer();
                req1.CookieContainer.Add(cookieCollection);

                var response1 = (HttpWebResponse)req1.GetResponse();
                string response1digest = null;
                using (var streamReader = new StreamReader(response1.GetResponseStream()))
                {
                    // The digest is read through a dynamic object, so a reply without that path
                    // fails at run time with a binder exception, which the catch below logs and
                    // rethrows.
                    dynamic responseObject = JsonConvert.DeserializeObject(streamReader.ReadToEnd());
                    response1digest = responseObject.d.GetContextWebInformation.FormDigestValue;
                }

                // overwrite=true makes the add replace an existing file of the same name instead
                // of failing. cleanPath and fileName are placed inside single-quoted literals as
                // given.
                var req = (HttpWebRequest)WebRequest.Create(
                        planSharepointDetail.SharePointDetail.SharepointSiteWorkLoadUrl
                        + "_api/web/GetFolderByServerRelativeUrl('" + cleanPath + "')/Files/add(overwrite=true, url='" + fileName + "')");

                req.ContentType = "application/json;odata=verbose";
                req.Accept = "application/json;odata=verbose";
                req.Headers.Add("X-RequestDigest", response1digest);
                req.Method = "POST";
                req.UserAgent = "NWebsec/2.2";
                req.CookieContainer = new CookieContainer();
                req.CookieContainer.Add(cookieCollection);

                // The body is the UTF-8 bytes of input, and ContentLength is the byte count, not
                // the character count: "é" is one character but two bytes.
                var bytes = Encoding.UTF8.GetBytes(input);
                req.ContentLength = bytes.Length;
                req.GetRequestStream().Write(bytes, 0, bytes.Length);
                req.GetRequestStream().Close();

                // After a successful response, the body is parsed only to log that the upload
                // happened; nothing is returned.
                var response = (HttpWebResponse)req.GetResponse();
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException();
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    dynamic responseObject = JsonConvert.DeserializeObject(streamReader.ReadToEnd());
                    if (responseObject != null)
                    {
                        Log.Info(fileName + " file uploaded.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // All three conditions must hold for the error to be mapped to PlannerNotLoaded.
                // Every other exception is logged and rethrown, and no retry is made here.
                if (ex.Message.Contains("401") && ex.Message.Contains("Unauthorized") && ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    throw new Exception(Messages.PlannerNotLoaded);
                }
                throw;
            }
        }


        /// <summary>
        /// Reads a file's raw content from the same notebook folder with a GET on
        /// Files('name')/$value, after the same two checks as UploadSettingFile. Returns an empty
        /// string when the file does not exist: HttpWebRequest raises a WebException for a 404, and
        /// the catch swallows only that status.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSettingFile(string planId, string fileName)
        {
            string response = string.Empty;
            var planSharepointDetail = GetSharePointDetailForPlan(planId);

            if (planSharepointDetail == null || planSharepointDetail.SharePointDetail == null || string.IsNullOrEmpty(planSharepointDetail.SharePointDetail.SharepointSiteWorkLoadUrl))
            {
                Log.Error(planSharepointDetail);
                throw new Exception(string.Format(Messages.No_SP_For_Group, planSharepointDetail?.PlanDetail.DisplayName));
            }

            if (planSharepointDetail.SharePointDetail.OtherWorkLoads == null || !planSharepointDetail.SharePointDetail.OtherWorkLoads.Any(a => a.WorkLoadName.Equals("OneNote", StringComparison.OrdinalIgnoreCase)) || string.IsNullOrEmpty(planSharepointDetail.SharePointDetail.OtherWorkLoads.Where(a => a.WorkLoadName.Equals("OneNote", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().WorkLoadUrl))
            {
                Log.Error(planSharepointDetail);
                throw new Exception(string.Format(Messages.No_Notebook_For_group, planSharepointDetail.PlanDetail.DisplayName));
            }

            try
            {
                var name = "open-notebook/";
                // The folder path is derived from the OneNote workload URL exactly as in
                // UploadSettingFile, so both methods read and write the same folder.
                var notebookUrl = planSharepointDetail.SharePointDetail.OtherWorkLoads.Where(a => a.WorkLoadName.Equals("OneNote", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().WorkLoadUrl;
                var index = notebookUrl.IndexOf(name);
                var cleanPath = notebookUrl.Substring(index + name.Length);

                var req = (HttpWebRequest)WebRequest.Create(
                  planSharepointDetail.SharePointDetail.SharepointSiteWorkLoadUrl
                      + "_api/web/GetFolderByServerRelativeUrl('"
                          + cleanPath + "')/Files('" + fileName + "')/$value");
                req.ContentType = "application/json;odata=verbose";
                req.Accept = "application/json;odata=verbose";
                req.Method = "GET";
                req.UserAgent = "NWebsec/2.2";
                req.CookieContainer = new CookieContainer();
                req.CookieContainer.Add(WebSetting.SharePointCookieCollection);

                var resp = (HttpWebResponse)req.GetResponse();

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException();

                using (var streamReader = new StreamReader(resp.GetResponseStream()))
                {
                    response = streamReader.ReadToEnd();
                }

            }
            catch (Exception ex)
            {

                Log.Error(ex);
                if (ex.Message.Contains("401") && ex.Message.Contains("Unauthorized") && ex.GetType() == typeof(UnauthorizedAccessException))
                {
                    throw new Exception(Messages.PlannerNotLoaded);
                }
                // For an exception that is not a WebException, or one with no HTTP response, the
                // status is null, so the comparison holds and the exception is rethrown.
                if (((ex as WebException)?.Response as HttpWebResponse)?.StatusCode != HttpStatusCode.NotFound)
                    throw;
            }

            return response;
        }


        /// <summary>
        /// Signs in against the plan's SharePoint site so that WebSetting gains the
        /// SharePointCookieCollection used by the two settings-file methods. Throws when the plan
        /// has no site URL. selectedPlan must be non-null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadWebSettingsForSharepoint(Plan selectedPlan)
        {
            var planSharepointDetail = GetSharePointDetailForPlan(selectedPlan.PlanId);

            if (planSharepointDetail == null || planSharepointDetail.SharePointDetail == null || string.IsNullOrEmpty(planSharepointDetail.SharePointDetail.SharepointSiteWorkLoadUrl))
            {
                Log.Info(planSharepointDetail);
                throw new Exception(string.Format(Messages.No_SP_For_Group, planSharepointDetail?.PlanDetail.DisplayName));
            }

            var siteURL = planSharepointDetail.SharePointDetail.SharepointSiteWorkLoadUrl;
            // The site root is the workload URL cut at "_layouts", e.g.
            // ".../sites/team/_layouts/x" gives ".../sites/team/". If "_layouts" is absent,
            // IndexOf gives -1 and Remove throws ArgumentOutOfRangeException.
            LoadForSharepoint(siteURL.Remove(siteURL.IndexOf("_layouts")));
        }

        /// <summary>
        /// Works like Load, but runs on the calling thread and passes the site URL. It shows up to
        /// three Signin(siteURL, true) dialogs and stops at the first result that has SharePoint
        /// cookies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void LoadForSharepoint(string siteURL)
        {
            try
            {
                Log.Info("loadDynamicsCrm");
                var signin = new Signin(siteURL, true);
                signin.ShowDialog();
                // A result without SharePoint cookies is discarded even if it has other settings.
                // If no attempt qualifies, WebSetting keeps its previous value. Exceptions are
                // logged and not rethrown, so the caller gets no signal that sign-in failed.
                if (signin.WebSetting != null && signin.WebSetting.SharePointCookieCollection != null)
                {
                    WebSetting = signin.WebSetting;
                    return;
                }

                Log.Info("loadOffice365");
                signin = new Signin(siteURL, true);
                signin.ShowDialog();
                if (signin.WebSetting != null && signin.WebSetting.SharePointCookieCollection != null)
                {
                    WebSetting = signin.WebSetting;
                    return;
                }

                Log.Info("loadOnline");
                signin = new Signin(siteURL, true);
                signin.ShowDialog();
                if (signin.WebSetting != null && signin.WebSetting.SharePointCookieCollection != null)
                {
                    WebSetting = signin.WebSetting;
                    return;
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        #endregion
    }
}
