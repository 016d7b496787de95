// Stands in for VSTO's form-region support (Microsoft.Office.Tools.Outlook): the factory a form region of the add-in has, the
// FormRegionName/FormRegionMessageClass attributes that register it for a message class, and the FormRegionCollectionManager
// behind the add-in's Globals.FormRegions. The manager is the add-in's FormRegionStartup in Outlook: when Outlook shows an item
// in an inspector, it creates there the form region of every registered factory whose message class is the item's, keeps it
// in that inspector's collection and raises its FormRegionShowing.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Tools.Outlook
{
    public interface IFormRegionFactory
    {
        IFormRegion CreateFormRegion(FormRegion formRegion);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class FormRegionMessageClassAttribute : Attribute
    {
        public FormRegionMessageClassAttribute(string messageClass)
        {
            MessageClass = messageClass;
        }

        public string MessageClass { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FormRegionNameAttribute : Attribute
    {
        public FormRegionNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class FormRegionCollectionManager : FormRegionStartup
    {
        private readonly List<IFormRegionFactory> _factories;
        private readonly Dictionary<Inspector, List<IFormRegion>> _inspectors = new Dictionary<Inspector, List<IFormRegion>>();

        protected FormRegionCollectionManager()
        {
            _factories = GetType().Assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(FormRegionNameAttribute), false))
                .Select(t => (IFormRegionFactory)Activator.CreateInstance(t)).ToList();
        }

        protected IList<IFormRegion> this[Inspector inspector] =>
            _inspectors.TryGetValue(inspector, out var formRegions) ? formRegions : new List<IFormRegion>();

        void FormRegionStartup.BeforeFormRegionShow(FormRegion FormRegion)
        {
            var messageClass = ((OutlookItem)FormRegion.Item).MessageClass;
            foreach (var factory in _factories.Where(f => f.GetType().GetCustomAttributes(typeof(FormRegionMessageClassAttribute), false)
                .Any(a => string.Equals(((FormRegionMessageClassAttribute)a).MessageClass, messageClass, StringComparison.OrdinalIgnoreCase))))
            {
                var formRegion = (FormRegionBase)factory.CreateFormRegion(FormRegion);
                if (!_inspectors.ContainsKey(FormRegion.Inspector))
                {
                    _inspectors.Add(FormRegion.Inspector, new List<IFormRegion>());
                }
                _inspectors[FormRegion.Inspector].Add(formRegion);
                formRegion.OnFormRegionShowing();
            }
        }
    }
}
