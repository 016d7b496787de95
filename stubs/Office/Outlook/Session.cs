// Stands in for Outlook's Application, NameSpace (session), accounts, stores and categories (Microsoft.Office.Interop.Outlook),
// kept in memory: each account has its own store, and each store keeps its own default folders. When an item is first shown in
// its inspector, the add-ins' form-region startups are asked to show their form regions there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        private readonly Explorer _explorer;
        private Inspector _inspector;
        private readonly HashSet<Inspector> _displayed = new HashSet<Inspector>();

        public Application(params string[] smtpAddresses)
        {
            Session = new NameSpace(this, smtpAddresses);
            _explorer = new Explorer(Session.Accounts.Count > 0
                ? Session.Accounts[1].DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderInbox)
                : null);
        }

        public NameSpace Session { get; }

        /// <summary>
        /// A fixed value in this stub, unlike Outlook, which reports the version and build of the
        /// installed Outlook.
        /// </summary>
        public string Version => "16.0.0.0";

        public Explorer ActiveExplorer()
        {
            return _explorer;
        }

        public object ActiveWindow()
        {
            // After the first Display this returns the last inspector shown and never the explorer
            // again, unlike Outlook, which returns its topmost window.
            return (object)_inspector ?? _explorer;
        }

        public object CreateItem(OlItemType ItemType)
        {
            var folderType = ItemType == OlItemType.olTaskItem ? OlDefaultFolders.olFolderTasks
                : ItemType == OlItemType.olAppointmentItem ? OlDefaultFolders.olFolderCalendar
                : OlDefaultFolders.olFolderDrafts;
            return Session.Accounts[1].DeliveryStore.GetDefaultFolder(folderType).Items.Add(ItemType);
        }

        internal List<FormRegionStartup> FormRegionStartups { get; } = new List<FormRegionStartup>();

        internal void Display(Inspector inspector)
        {
            _inspector = inspector;
            if (_displayed.Add(inspector))
            {
                FormRegionStartups.ForEach(s => s.BeforeFormRegionShow(new FormRegion(inspector)));
            }
        }
    }

    public class NameSpace
    {
        internal NameSpace(Application application, IEnumerable<string> smtpAddresses)
        {
            Accounts = new Accounts(smtpAddresses.Select(a => new Account(a, new Store(application))).ToList());
        }

        public Accounts Accounts { get; }

        public Categories Categories { get; } = new Categories();
    }

    public class Accounts : IEnumerable
    {
        private readonly List<Account> _accounts;

        internal Accounts(List<Account> accounts)
        {
            _accounts = accounts;
        }

        public int Count => _accounts.Count;

        public Account this[object Index] => _accounts[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator()
        {
            return _accounts.GetEnumerator();
        }
    }

    public class Account
    {
        internal Account(string smtpAddress, Store deliveryStore)
        {
            SmtpAddress = smtpAddress;
            DeliveryStore = deliveryStore;
        }

        public string SmtpAddress { get; }

        public Store DeliveryStore { get; }
    }

    public class Store
    {
        private readonly Dictionary<OlDefaultFolders, MAPIFolder> _folders = new Dictionary<OlDefaultFolders, MAPIFolder>();
        private readonly Application _application;

        internal Store(Application application)
        {
            _application = application;
        }

        public string StoreID { get; } = Guid.NewGuid().ToString("N").ToUpperInvariant();

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            lock (_folders)
            {
                if (!_folders.TryGetValue(FolderType, out var folder))
                {
                    folder = new MAPIFolder(_application, this, FolderType);
                    _folders.Add(FolderType, folder);
                }
                return folder;
            }
        }
    }

    public class Categories
    {
        private readonly List<Category> _categories = new List<Category>();

        public Category this[object Index] => Index is string name
            ? _categories.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            : _categories[Convert.ToInt32(Index) - 1];

        /// <summary>
        /// ShortcutKey is ignored in this stub, unlike Outlook, which gives it to the category as
        /// its shortcut key.
        /// </summary>
        public Category Add(string Name, object Color = null, object ShortcutKey = null)
        {
            var category = new Category(Name, Color == null ? default(OlCategoryColor) : (OlCategoryColor)Color);
            lock (_categories)
            {
                _categories.Add(category);
            }
            return category;
        }
    }

    public class Category
    {
        internal Category(string name, OlCategoryColor color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }

        public OlCategoryColor Color { get; }
    }
}
