// Stands in for the user properties, item properties and attachments of Outlook items (Microsoft.Office.Interop.Outlook),
// kept in memory with the item: UserProperties/UserProperty, ItemProperties/ItemProperty, Attachments/Attachment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class UserProperties
    {
        private readonly List<UserProperty> _properties = new List<UserProperty>();

        internal UserProperties()
        {
        }

        public UserProperty Find(string Name, object Custom = null)
        {
            lock (_properties)
            {
                return _properties.FirstOrDefault(p => p.Name.Equals(Name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// AddToFolderFields is ignored, so the property is added to this item only; Outlook adds
        /// it to the folder fields by default.
        /// </summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            var property = new UserProperty(Name, Type);
            lock (_properties)
            {
                _properties.Add(property);
            }
            return property;
        }
    }

    public class UserProperty
    {
        internal UserProperty(string name, OlUserPropertyType type)
        {
            Name = name;
            Type = type;
            // Every new property starts as an empty string, whatever its type, while Outlook
            // starts a number at 0 and a yes/no value at false.
            Value = string.Empty;
        }

        public string Name { get; }

        public OlUserPropertyType Type { get; }

        public dynamic Value { get; set; }
    }

    public class ItemProperties
    {
        private readonly OutlookItem _item;

        internal ItemProperties(OutlookItem item)
        {
            _item = item;
        }

        public ItemProperty this[object Index]
        {
            get
            {
                // Only a name is accepted here; a numeric index, which Outlook allows, fails this
                // cast.
                var name = (string)Index;
                var userProperty = _item.UserProperties.Find(name);
                if (userProperty != null)
                {
                    return new ItemProperty(userProperty.Name, userProperty.Value);
                }
                var property = _item.GetType().GetProperty(name);
                return property == null ? null : new ItemProperty(property.Name, property.GetValue(_item));
            }
        }
    }

    public class ItemProperty
    {
        internal ItemProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class Attachments
    {
        private readonly List<Attachment> _attachments = new List<Attachment>();

        internal Attachments()
        {
        }

        public int Count => _attachments.Count;

        public Attachment this[object Index] => _attachments[Convert.ToInt32(Index) - 1];

        public Attachment Add(object Source, object Type = null)
        {
            var path = (string)Source;
            var attachment = new Attachment(this, Path.GetFileName(path), File.ReadAllBytes(path));
            lock (_attachments)
            {
                _attachments.Add(attachment);
            }
            return attachment;
        }

        internal void Remove(Attachment attachment)
        {
            lock (_attachments)
            {
                _attachments.Remove(attachment);
            }
        }
    }

    public class Attachment
    {
        private readonly Attachments _parent;
        private readonly byte[] _content;

        internal Attachment(Attachments parent, string fileName, byte[] content)
        {
            _parent = parent;
            FileName = fileName;
            _content = content;
        }

        public string FileName { get; }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, _content);
        }

        public void Delete()
        {
            _parent.Remove(this);
        }
    }
}
