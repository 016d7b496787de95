using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlannerAddIn.Consent;

namespace PlannerAddIn
{
    internal static class IOHelper
    {
        /// <summary>
        /// Runs on a thread-pool thread. A missing directory is a no-op, and true also deletes all
        /// files and subdirectories.
        /// </summary>
        internal static Task DeleteDirectoryAndFiles(string path)
        {
            return Task.Run(() =>
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            });
        }

        internal static long GetFileSize(string path)
        {
            return new FileInfo(path).Length;
        }

        /// <summary>
        /// Uses default Json.NET settings.
        /// </summary>
        internal static string CreateAttachmentJson(List<TaskAttachment> attachments)
        {
            return JsonConvert.SerializeObject(attachments);
        }
    }
}
