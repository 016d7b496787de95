/*
 * Keeps the add-in's per-user settings as values under one registry path and checks a per-user
 * licence. Each setting property reads its registry value on first get, falls back to a default,
 * and caches the result in a static field. Setters update that field and the registry together.
 * IsLicensedUser reads the stored licence and checks it through ValidateLicense and
 * ReadRegistration; if the licence is not fully valid, RegisterUser fetches a new one from a web
 * service, and it is stored when it passes. GetLicenseStatus decodes the same stored licence to
 * build an expiry message.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace PlannerAddIn.BE
{
    /// <summary>
    /// Every member is static, so each setting is shared across the process. The cached fields are
    /// read and written without locking. Once cached, a value changed in the registry by someone
    /// else is not seen until the process restarts.
    /// </summary>
    public class ProductSetting
    {
        static readonly ILog Log;

        /// <summary>
        /// Registry.GetValue and SetValue need a full key name that starts with a root hive name;
        /// any other form throws ArgumentException.
        /// </summary>
        static readonly string RegistryPath = ProtectedStrings.Get(21370);

        public const string NoPlannerConfigMessage = "This item is not linked to a Planner task.";
        public const string OfflineMessage = "You are offline or not signed in. Showing the task as last synchronized.";

        static ProductSetting()
        {
            // The logger is named after the declaring type, ProductSetting.
            Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Null means the registry has not been read yet. The first get fills it, and a set
        /// overwrites it.
        /// </summary>
        static bool? _syncToAppointment;
        public static bool SyncToAppointment
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {   
                if (_syncToAppointment != null)
	            {
                    return (bool) _syncToAppointment;	
	            }

                // If the value name is missing, GetValue returns the supplied default. If the
                // whole key is missing, it returns null, which the check below handles.
                var syncToAppointment = Registry.GetValue(RegistryPath, ProtectedStrings.Get(21478), ProtectedStrings.Get(21516));
                // Starting from false means any stored text other than the one match, including
                // null, ends up false.
                _syncToAppointment = false;

                if (syncToAppointment != null && syncToAppointment.ToString().Equals(ProtectedStrings.Get(21530), StringComparison.OrdinalIgnoreCase))
                {
                    _syncToAppointment = true;
                }
                return (bool)_syncToAppointment;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _syncToAppointment = value;
                // SetValue stores a bool as a string (REG_SZ) through ToString, so the getter
                // reads it back as text and compares it case-insensitively.
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(21478), value);
            }
        }

        static bool? _syncToTaskReminder;
        public static bool SyncToTaskReminder
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_syncToTaskReminder != null)
                {
                    return (bool)_syncToTaskReminder;
                }

                // Same read-once pattern as SyncToAppointment, under its own value name.
                var syncToTaskReminder = Registry.GetValue(RegistryPath, ProtectedStrings.Get(21542), ProtectedStrings.Get(21516));
                _syncToTaskReminder = false;

                if (syncToTaskReminder != null && syncToTaskReminder.ToString().Equals(ProtectedStrings.Get(21530), StringComparison.OrdinalIgnoreCase))
                {
                    _syncToTaskReminder = true;
                }
                return (bool)_syncToTaskReminder;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _syncToTaskReminder = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(21542), value);
            }
        }

        static string _remindWithStartOrDueDate;
        public static string RemindWithStartOrDueDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_remindWithStartOrDueDate != null)
                    return _remindWithStartOrDueDate;

                // The `as string` cast turns a non-string registry value, such as a DWORD, into
                // null, so that case also gets the default.
                _remindWithStartOrDueDate = Registry.GetValue(RegistryPath, ProtectedStrings.Get(21582), "") as string;
                if (string.IsNullOrEmpty(_remindWithStartOrDueDate))
                {
                    // The default is only cached, not written to the registry. The
                    // UserDefinedField_* getters, by contrast, write theirs back.
                    _remindWithStartOrDueDate = ProtectedStrings.Get(3480);
                }
                return _remindWithStartOrDueDate;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _remindWithStartOrDueDate = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(21582), value);
            }
        }

        static string _installationDir;
        public static string InstallationDir
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_installationDir != null)
                {
                    return _installationDir;
                }
                // Environment variables in the path are expanded once and then cached. There is no
                // setter.
                _installationDir = Environment.ExpandEnvironmentVariables(ProtectedStrings.Get(21634));
                return _installationDir;
            }
        }
        

        static int? _remindNDaysBefore;
        public static int RemindNDaysBefore
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_remindNDaysBefore != null)
                    return (int)_remindNDaysBefore;

                // A REG_DWORD of 3 comes back as a boxed int and gives 3. A missing value returns
                // the boxed `false` default, which `as int?` turns into null, giving 0. A REG_SZ
                // "3" also gives 0.
                _remindNDaysBefore = Registry.GetValue(RegistryPath, ProtectedStrings.Get(21746), false) as int? ?? 0;
                return (int)_remindNDaysBefore;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _remindNDaysBefore = value;
                // An int is stored as REG_DWORD, the only form the getter above reads back as a
                // number.
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(21746), value);
            }
        }


        static string _reminderTime;
        public static string ReminderTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_reminderTime != null)
                    return _reminderTime;

                _reminderTime = Registry.GetValue(RegistryPath, ProtectedStrings.Get(21798), "") as string;
                if (string.IsNullOrEmpty(_reminderTime))
                {
                    _reminderTime = ProtectedStrings.Get(6380);
                }
                return _reminderTime;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _reminderTime = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(21798), value);
            }
        }

        static string _accountName;
        public static string AccountName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_accountName != null)
                    return _accountName;

                // There is no default here. A missing key yields null, which is not cached, so the
                // next get reads the registry again. A missing value yields "", which is cached.
                _accountName = Registry.GetValue(RegistryPath, ProtectedStrings.Get(21826), "") as string;
                return _accountName;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _accountName = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(21826), value);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsLicensedUser(string emailId)
        {
            // The e-mail address passed in is written to the log as is.
            Log.Info(emailId);
            
            string license;
            try
            {
                license = Registry.GetValue(RegistryPath, ProtectedStrings.Get(21852), "") as string;
            }
            catch (Exception ex)
            {
                // No licence can be read (the hidden strings' stand-in names no registry key): refused.
                Log.Error(ex);
                return false;
            }
            // A Valid licence returns true without any network call.
            var result = ValidateLicense(license, emailId);

            if (result != LicenseStatus.Valid)
            {
                // Both Invalid and SoonToExpire lead to re-registration. RegisterUser returns null
                // on a failed response, and ValidateLicense turns null into Invalid.
                license = RegisterUser(emailId);
                result = ValidateLicense(license, emailId);
                // A new licence that is only SoonToExpire is still stored.
                if (result != LicenseStatus.Invalid)
                {
                    Registry.SetValue(RegistryPath, ProtectedStrings.Get(21852), license);
                }
            }

            // When re-registration ran, this result comes from the second validation. If the
            // download fails, even a stored licence that was only near expiry ends as Invalid and
            // gives false. An exception thrown by the request itself is not caught here.
            if (result == LicenseStatus.Invalid)
            {
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static LicenseStatus ValidateLicense(string license, string emailId)
        {
            // Only "***" is logged, and only when a licence is present; the licence text itself is
            // never written.
            Log.Info(ProtectedStrings.Get(21870) + (string.IsNullOrEmpty(license) ? string.Empty : "***") + ProtectedStrings.Get(21894) + emailId);

            if (string.IsNullOrEmpty(license) || string.IsNullOrEmpty(emailId))
            {
                return LicenseStatus.Invalid;
            }
            try
            {
                var registration = ReadRegistration(license);
                // If any of the three required entries is missing, control falls through to
                // Invalid.
                if (registration.ContainsKey(ProtectedStrings.Get(21922)) && registration.ContainsKey(ProtectedStrings.Get(21936)) && registration.ContainsKey(ProtectedStrings.Get(21958)))
                {
                    // Json.NET parses ISO date strings as DateTime by default, so these casts
                    // succeed. If a cast yields null, `.Value` throws InvalidOperationException,
                    // which the catch turns into Invalid. A null email throws the same way.
                    DateTime? start = registration[ProtectedStrings.Get(21936)] as DateTime?;
                    DateTime? end = registration[ProtectedStrings.Get(21958)] as DateTime?;
                    var email = registration[ProtectedStrings.Get(21922)] as string;
                    DateTime now = DateTime.Now;

                    // Both bounds are strict and use local time, so now must lie after start and
                    // before end.
                    if ((email.Equals(emailId, StringComparison.OrdinalIgnoreCase)) && (now < end.Value) && (now > start.Value))
                    {
                        TimeSpan remainingDays = end.Value - now;
                        // TimeSpan.Days truncates. An end 15 days 23 hours away gives 15, so the
                        // result is SoonToExpire. An end 16 days 1 hour away gives 16, so the
                        // result is Valid.
                        if ((remainingDays.Days >= 0) && (remainingDays.Days <= 15))
                        {
                            return LicenseStatus.SoonToExpire;
                        }
                        else if (remainingDays.Days < 0)
                        {
                            return LicenseStatus.Invalid;
                        }
                        return LicenseStatus.Valid;
                    }
                }
            }
            catch (Exception ex)
            {
                // A bad base64 string, a decryption failure or malformed JSON is logged here and
                // ends as Invalid.
                Log.Error(ex);
            }

            return LicenseStatus.Invalid;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static string RegisterUser(string emailId)
        {
            Log.Info(emailId);

            // A new HttpClient is created and disposed on each call.
            using (HttpClient httpClient = new HttpClient())
            {
                //Define request data format
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(ProtectedStrings.Get(16350)));

                httpClient.DefaultRequestHeaders.Add(ProtectedStrings.Get(16386), ProtectedStrings.Get(16410));
                httpClient.DefaultRequestHeaders.Add(ProtectedStrings.Get(21976), ProtectedStrings.Get(22006));

                // `.Result` blocks until the response arrives. A failure of the request itself
                // throws outside the try below and propagates out through IsLicensedUser. The
                // e-mail address is appended directly to the base address.
                var httpResponseMessage = httpClient.GetAsync(ProtectedStrings.Get(22026) + emailId).Result;
                try
                {
                    if (httpResponseMessage.IsSuccessStatusCode)
                    {
                        // The body is read as a byte array through the content's media-type
                        // formatter, then base64-encoded. That matches the form ReadRegistration
                        // decodes and lets the licence be stored as a registry string.
                        return Convert.ToBase64String(httpResponseMessage.Content.ReadAsAsync<byte[]>().Result);
                    }
                }
                catch (Exception ex)
                {
                    Log.Info(ex.Message);
                }
                // Reached on a non-success status or when reading the body threw. The reason
                // phrase is logged and null is returned.
                Log.Error(httpResponseMessage.ReasonPhrase);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Dictionary<string, object> ReadRegistration(string data)
        {
            // Only the length of the licence is logged, with 0 for null.
            Log.Info(data == null ? 0 : data.Length);

            // Throws FormatException for invalid base64 and ArgumentNullException for null. Both
            // callers catch these.
            byte[] dataBytes = Convert.FromBase64String(data);
            // The 4096 passed here is the size of a new key. FromXmlString then replaces it with
            // the imported key.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(4096))
            {
                try
                {
                    // Decrypt needs the private key parameters, so the XML must contain them.
                    rsa.FromXmlString(ProtectedStrings.Get(22242));
                    
                    // Passing true selects OAEP padding with SHA-1. With a 4096-bit key the
                    // ciphertext must be 512 bytes, and the plaintext can be at most 512 − 42 =
                    // 470 bytes, so the JSON must fit in that.
                    byte[] decryptedDataBytes = rsa.Decrypt(dataBytes, true);
                    // The result maps entry names to values; date strings become DateTime, which
                    // the `as DateTime?` casts in the callers depend on.
                    return JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(decryptedDataBytes));
                }
                finally
                {
                    // Runs even when Decrypt throws. It keeps the imported key from being
                    // persisted in the CSP key container when the provider is disposed.
                    rsa.PersistKeyInCsp = false;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLicenseStatus()
        {
            // An empty result means nothing to report: more than 15 days remain, or reading the
            // licence failed.
            string expiryMessage = string.Empty;
            try
            {
                string license = Registry.GetValue(RegistryPath, ProtectedStrings.Get(21852), "") as string;
                if (!string.IsNullOrEmpty(license))
                {
                    var registration = ReadRegistration(license);
                    // Only the end date is checked here. The e-mail and start date that
                    // ValidateLicense checks are ignored.
                    if (registration.ContainsKey(ProtectedStrings.Get(21958)))
                    {
                        DateTime? end = registration[ProtectedStrings.Get(21958)] as DateTime?;
                        TimeSpan remainingDays = end.Value - DateTime.Now;

                        if ((remainingDays.Days >= 0) && (remainingDays.Days <= 15))
                        {
                            // remainingDays.Days is the format's first argument. For example, an
                            // end 4 days 20 hours away gives 4.
                            expiryMessage = string.Format(ProtectedStrings.Get(28684), remainingDays.Days);
                        } 
                        else if (remainingDays.Days < 0)
                        {
                            // A licence already past its end gets the same message as a missing
                            // licence.
                            expiryMessage = ProtectedStrings.Get(5540);
                        }
                    }
                }
                else
                {
                    expiryMessage = ProtectedStrings.Get(5540);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing or non-date end value, is logged and leaves
                // the message empty.
                Log.Error(ex);
            }

            return expiryMessage;
        }

        static string _userDefinedField_Id;
        public static string UserDefinedField_Id
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_userDefinedField_Id != null)
                    return _userDefinedField_Id;

                // Same read-once pattern, with one difference from ReminderTime below.
                _userDefinedField_Id = Registry.GetValue(RegistryPath, ProtectedStrings.Get(28762), "") as string;
                if (string.IsNullOrEmpty(_userDefinedField_Id))
                {
                    // Assigning through the setter writes the default into the registry as well,
                    // so after the first get the value exists there.
                    UserDefinedField_Id = ProtectedStrings.Get(28804);
                }
                return _userDefinedField_Id;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _userDefinedField_Id = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(28762), value);
            }
        }

        static string _userDefinedField_Plan;
        public static string UserDefinedField_Plan
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_userDefinedField_Plan != null)
                    return _userDefinedField_Plan;

                // Same as UserDefinedField_Id: an empty value is replaced by a default that is
                // also written back to the registry.
                _userDefinedField_Plan = Registry.GetValue(RegistryPath, ProtectedStrings.Get(28834), "") as string;
                if (string.IsNullOrEmpty(_userDefinedField_Plan))
                {
                    UserDefinedField_Plan = ProtectedStrings.Get(15378);
                }
                return _userDefinedField_Plan;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _userDefinedField_Plan = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(28834), value);
            }
        }

        static string _userDefinedField_Bucket;
        public static string UserDefinedField_Bucket
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_userDefinedField_Bucket != null)
                    return _userDefinedField_Bucket;

                // Same pattern: an empty or missing value gets a default, which the setter also
                // stores in the registry.
                _userDefinedField_Bucket = Registry.GetValue(RegistryPath, ProtectedStrings.Get(28880), "") as string;
                if (string.IsNullOrEmpty(_userDefinedField_Bucket))
                {
                    UserDefinedField_Bucket = ProtectedStrings.Get(1204);
                }
                return _userDefinedField_Bucket;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _userDefinedField_Bucket = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(28880), value);
            }
        }

        static string _userDefinedField_Checksum;
        public static string UserDefinedField_Checksum
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_userDefinedField_Checksum != null)
                    return _userDefinedField_Checksum;

                // Same pattern: an empty or missing value gets a default, which the setter also
                // stores in the registry.
                _userDefinedField_Checksum = Registry.GetValue(RegistryPath, ProtectedStrings.Get(28930), "") as string;
                if (string.IsNullOrEmpty(_userDefinedField_Checksum))
                {
                    UserDefinedField_Checksum = ProtectedStrings.Get(28984);
                }
                return _userDefinedField_Checksum;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _userDefinedField_Checksum = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(28930), value);
            }
        }

        static string _userDefinedField_TaskWrapper;
        public static string UserDefinedField_TaskWrapper
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_userDefinedField_TaskWrapper != null)
                    return _userDefinedField_TaskWrapper;

                // Same pattern: an empty or missing value gets a default, which the setter also
                // stores in the registry.
                _userDefinedField_TaskWrapper = Registry.GetValue(RegistryPath, ProtectedStrings.Get(29004), "") as string;
                if (string.IsNullOrEmpty(_userDefinedField_TaskWrapper))
                {
                    UserDefinedField_TaskWrapper = ProtectedStrings.Get(29064);
                }
                return _userDefinedField_TaskWrapper;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _userDefinedField_TaskWrapper = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(29004), value);
            }
        }

        static bool? _attachEmailAsAttachmentInTask;
        public static bool AttachEmailAsAttachmentInTask
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_attachEmailAsAttachmentInTask != null)
                {
                    return (bool)_attachEmailAsAttachmentInTask;
                }

                // Convert.ToString turns a null from a missing key into "", so Equals below never
                // runs on null and a missing key reads as false.
                var attachEmailAsAttachmentInTask = Convert.ToString(Registry.GetValue(RegistryPath, ProtectedStrings.Get(29090), ProtectedStrings.Get(21516)));

                _attachEmailAsAttachmentInTask = false;

                if (attachEmailAsAttachmentInTask.Equals(ProtectedStrings.Get(21530), StringComparison.OrdinalIgnoreCase))
                {
                    _attachEmailAsAttachmentInTask = true;
                }
                return (bool)_attachEmailAsAttachmentInTask;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _attachEmailAsAttachmentInTask = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(29090), value);
            }
        }

        static bool? _showCompletedTasks;
        public static bool ShowCompletedTasks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_showCompletedTasks != null)
                {
                    return (bool)_showCompletedTasks;
                }

                // Same null-to-"" conversion as AttachEmailAsAttachmentInTask, so a missing key
                // reads as false.
                var showCompletedTasks = Convert.ToString(Registry.GetValue(RegistryPath, ProtectedStrings.Get(29152), ProtectedStrings.Get(21516)));

                _showCompletedTasks = false;

                if (showCompletedTasks.Equals(ProtectedStrings.Get(21530), StringComparison.OrdinalIgnoreCase))
                {
                    _showCompletedTasks = true;
                }
                return (bool)_showCompletedTasks;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _showCompletedTasks = value;
                Registry.SetValue(RegistryPath, ProtectedStrings.Get(29152), value);
            }
        }

        /// <summary>
        /// Invalid is declared first, so it is the default value of LicenseStatus.
        /// </summary>
        enum LicenseStatus
        {
            Invalid,
            SoonToExpire,
            Valid
        };
    }
}
