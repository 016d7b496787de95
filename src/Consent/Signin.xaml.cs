using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows;
using log4net;
using MahApps.Metro.Controls;
using Newtonsoft.Json;

namespace PlannerAddIn.Consent
{
    /// <summary>
    /// Signs in to the back end at the SiteUrl setting; the cookies it is given are kept for every later window.
    /// </summary>
    public partial class Signin : MetroWindow
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so every Signin window in the process shares one cookie jar. Sign-in and the
        /// later sign-out call use the same session.
        /// </summary>
        private static readonly CookieContainer Cookies = new CookieContainer();
        private readonly string _sharePointUrl;

        public WebSetting WebSetting { get; private set; }

        public Signin() : this(true)
        {
        }

        public Signin(bool signIn)
        {
            InitializeComponent();
            // With signIn false, the window signs out on load and closes at once, never waiting
            // for user input.
            if (!signIn)
            {
                Loaded += (sender, e) =>
                {
                    SignOut();
                    Close();
                };
            }
        }

        public Signin(string siteUrl, bool signIn) : this(signIn)
        {
            _sharePointUrl = siteUrl;
        }

        private static string SiteUrl
        {
            get
            {
                var url = ConfigurationManager.AppSettings["SiteUrl"];
                // A trailing slash is added when missing, so "api/signin" joins as base +
                // "/api/signin".
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        private void btnSignin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies }))
                {
                    var body = new StringContent(JsonConvert.SerializeObject(new { email = tbEmail.Text.Trim() }), Encoding.UTF8, "application/json");
                    var response = client.PostAsync(SiteUrl + "api/signin", body).Result;
                    // On failure the reason goes to tbError and the window stays open.
                    // DialogResult is set to true only after WebSetting is filled.
                    if (!response.IsSuccessStatusCode)
                    {
                        tbError.Text = response.ReasonPhrase;
                        return;
                    }

                    dynamic answer = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
                    // SharePoint cookies are read only when a site URL was passed to the
                    // constructor; otherwise that collection is null.
                    WebSetting = new WebSetting
                    {
                        UrlPrefix = SiteUrl,
                        CookieCollection = Cookies.GetCookies(new Uri(SiteUrl)),
                        SharePointCookieCollection = _sharePointUrl == null ? null : Cookies.GetCookies(new Uri(_sharePointUrl)),
                        Name = (string)answer.token,
                        Email = (string)answer.email,
                        DisplayName = (string)answer.displayName
                    };
                }
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                tbError.Text = ex.Message;
            }
        }

        private static void SignOut()
        {
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies }))
                {
                    // Sign-out errors are only logged, so the window still closes.
                    client.PostAsync(SiteUrl + "api/signout", new StringContent("{}", Encoding.UTF8, "application/json")).Wait();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
