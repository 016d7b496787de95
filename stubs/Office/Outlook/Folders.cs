// Stands in for Outlook's folders and their item collections (Microsoft.Office.Interop.Outlook): MAPIFolder, Items, _Items
// and the ItemChange event, kept in memory: a folder keeps the items saved into it.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);

    public class MAPIFolder
    {
        internal MAPIFolder(Application application, Store store, OlDefaultFolders folderType)
        {
            Application = application;
            Store = store;
            // The name is taken from the enum member, so olFolderSentMail gives SentMail, where
            // Outlook shows a localized name such as Sent Items.
            Name = folderType.ToString().Substring("olFolder".Length);
            DefaultItemType = folderType == OlDefaultFolders.olFolderTasks ? OlItemType.olTaskItem
                : folderType == OlDefaultFolders.olFolderCalendar ? OlItemType.olAppointmentItem
                : OlItemType.olMailItem;
            Items = new Items(this);
        }

        public Application Application { get; }

        public Store Store { get; }

        public string Name { get; }

        public OlItemType DefaultItemType { get; }

        public Items Items { get; }
    }

    public interface _Items
    {
        int Count { get; }

        object this[object Index] { get; }

        object Add(object Type = null);
    }

    public class Items : _Items
    {
        private readonly List<OutlookItem> _items = new List<OutlookItem>();
        private readonly MAPIFolder _folder;

        internal Items(MAPIFolder folder)
        {
            _folder = folder;
        }

        public event ItemsEvents_ItemChangeEventHandler ItemChange;

        public int Count => _items.Count;

        /// <summary>
        /// Only a 1-based number is accepted here; Outlook also accepts a subject string.
        /// </summary>
        public object this[object Index] => _items[Convert.ToInt32(Index) - 1];

        public object Add(object Type = null)
        {
            switch (Type == null ? _folder.DefaultItemType : (OlItemType)Type)
            {
                case OlItemType.olTaskItem:
                    return new TaskItem(_folder);
                case OlItemType.olAppointmentItem:
                    return new AppointmentItem(_folder);
                default:
                    return new MailItem(_folder);
            }
        }

        internal void Save(OutlookItem item)
        {
            bool stored;
            lock (_items)
            {
                stored = _items.Contains(item);
                if (!stored)
                {
                    _items.Add(item);
                }
            }
            if (stored)
            {
                ItemChange?.Invoke(item);
            }
        }

        internal void Remove(OutlookItem item)
        {
            lock (_items)
            {
                _items.Remove(item);
            }
        }
    }
}
