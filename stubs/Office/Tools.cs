// Stands in for the VSTO Office tools (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook): the OutlookAddInBase that an
// Outlook add-in derives from, the Factory handed to it, its CustomTaskPaneCollection, and the form-region collection base.
// The host gives the add-in an IServiceProvider; GetHostItem<T> asks it for the host item's type (the Outlook Application),
// and DataHost is the ICachedDataProvider it offers (none for an add-in without cached data).
// At Initialize the add-in is asked for its form-region collection manager (FormRegions.cs), which is handed to Outlook as the
// add-in's FormRegionStartup. A form region (FormRegionBase) is a WinForms UserControl shown in an inspector; that manager raises
// its FormRegionShowing when it shows it there.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace Microsoft.Office.Tools
{
    public sealed class CustomTaskPaneCollection : Component, ISupportInitialize
    {
        internal CustomTaskPaneCollection()
        {
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public class Factory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider,
            string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection();
        }
    }

    public abstract class OutlookAddInBase : IEntryPoint, ISupportInitialize
    {
        private readonly IServiceProvider _serviceProvider;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        protected ICachedDataProvider DataHost { get; private set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected T GetHostItem<T>(Type primaryType, string primaryCookie)
        {
            return (T)_serviceProvider.GetService(primaryType);
        }

        protected virtual void Initialize()
        {
            DataHost = _serviceProvider.GetService(typeof(ICachedDataProvider)) as ICachedDataProvider;
            var formRegions = CreateFormRegionCollectionManager();
            if (formRegions != null)
            {
                GetHostItem<Microsoft.Office.Interop.Outlook.Application>(typeof(Microsoft.Office.Interop.Outlook.Application), null)
                    .FormRegionStartups.Add(formRegions);
            }
        }

        protected virtual FormRegionCollectionManager CreateFormRegionCollectionManager()
        {
            return null;
        }

        protected abstract void InitializeDataBindings();

        protected abstract void FinishInitialization();

        protected abstract IRibbonExtensibility CreateRibbonExtensibilityObject();

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        void IEntryPoint.Initialize() => Initialize();

        void IEntryPoint.InitializeDataBindings() => InitializeDataBindings();

        void IEntryPoint.FinishInitialization() => FinishInitialization();

        object IEntryPoint.RequestService(Guid serviceGuid) =>
            serviceGuid == typeof(IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;

        void IEntryPoint.OnShutdown() => OnShutdown();
    }

    public interface IFormRegion
    {
    }

    public class FormRegionBase : System.Windows.Forms.UserControl, IFormRegion
    {
        protected FormRegionBase(Factory factory, Microsoft.Office.Interop.Outlook.FormRegion formRegion)
        {
            OutlookFormRegion = formRegion;
        }

        public event EventHandler FormRegionShowing;

        public Microsoft.Office.Interop.Outlook.FormRegion OutlookFormRegion { get; }

        public object OutlookItem => OutlookFormRegion.Item;

        internal void OnFormRegionShowing()
        {
            FormRegionShowing?.Invoke(this, EventArgs.Empty);
        }
    }

    public abstract class FormRegionCollectionBase : ReadOnlyCollection<IFormRegion>
    {
        protected FormRegionCollectionBase(IList<IFormRegion> list) : base(list)
        {
        }
    }
}
