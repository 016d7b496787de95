// Stands in for the VSTO runtime (Microsoft.VisualStudio.Tools.Applications.Runtime): the StartupObject attribute,
// the cached-data provider behind an add-in's DataHost, and the entry point through which Office starts, queries and stops an add-in.
using System;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; }
    }

    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }

        void FillCachedData(object hostItem);

        void StartCaching(object hostItem, string memberName);

        void StopCaching(object hostItem, string memberName);

        bool IsCached(object hostItem, string memberName);

        bool NeedsFill(object hostItem, string memberName);
    }

    public interface IEntryPoint
    {
        void Initialize();

        void InitializeDataBindings();

        void FinishInitialization();

        object RequestService(Guid serviceGuid);

        void OnShutdown();
    }
}
