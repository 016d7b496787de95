// Stands in for Outlook's windows (Microsoft.Office.Interop.Outlook): the Explorer with its current folder, selection and
// FolderSwitch event, the Inspector that shows one item and hands out its Word editor, a FormRegion shown in an inspector, and
// the FormRegionStartup through which an add-in's form regions are shown when Outlook opens an inspector.
using System.Collections;
using System.Collections.Generic;
using Word = Microsoft.Office.Interop.Word;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();

    public class Explorer
    {
        private MAPIFolder _currentFolder;

        internal Explorer(MAPIFolder currentFolder)
        {
            _currentFolder = currentFolder;
        }

        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;

        public MAPIFolder CurrentFolder
        {
            get => _currentFolder;
            set
            {
                _currentFolder = value;
                ClearSelection();
                FolderSwitch?.Invoke();
            }
        }

        public Selection Selection { get; } = new Selection();

        public string Caption => _currentFolder?.Name + " - Outlook";

        public void AddToSelection(object Item)
        {
            Selection.Items.Add(Item);
        }

        public void ClearSelection()
        {
            Selection.Items.Clear();
        }
    }

    public class Selection : IEnumerable
    {
        internal Selection()
        {
        }

        internal List<object> Items { get; } = new List<object>();

        public int Count => Items.Count;

        public object this[object Index] => Items[System.Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public class Inspector
    {
        private readonly OutlookItem _item;
        private Word.Document _wordEditor;

        internal Inspector(OutlookItem item)
        {
            _item = item;
        }

        public object CurrentItem => _item;

        public object WordEditor => _wordEditor ?? (_wordEditor = new Word.Document(_item.Body));

        public string Caption => _item.Subject + " - Outlook";
    }

    public class FormRegion
    {
        public FormRegion(Inspector inspector)
        {
            Inspector = inspector;
        }

        public Inspector Inspector { get; }

        public object Item => Inspector.CurrentItem;
    }

    public interface FormRegionStartup
    {
        void BeforeFormRegionShow(FormRegion FormRegion);
    }
}
