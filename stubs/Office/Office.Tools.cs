// Stands in for the Visual Studio Tools for Office runtime (Microsoft.Office.Tools.Common,
// Microsoft.Office.Tools.Excel and Microsoft.VisualStudio.Tools.Applications.Runtime): the add-in
// base class with VSTO's lifecycle, the task pane and smart tag collections, the factories and the
// ribbon collection base. IEntryPoint is how a host drives that lifecycle.
using System;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public abstract partial class AddInBase : Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        public ICachedDataProvider DataHost
        {
            get { return _serviceProvider == null ? null : _serviceProvider.GetService(typeof(ICachedDataProvider)) as ICachedDataProvider; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        protected T GetHostItem<T>(Type type, string cookie)
        {
            // This stub ignores the cookie and casts whatever the service provider returns for the
            // type. A missing service gives null, or an exception when T is a value type. A null
            // provider throws, although DataHost checks for one. VSTO resolves the host item
            // through its host item provider, using both the type and the cookie.
            return (T)_serviceProvider.GetService(type);
        }

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.Initialize()
        {
            Initialize();
        }

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.InitializeDataBindings()
        {
            InitializeDataBindings();
        }

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.FinishInitialization()
        {
            FinishInitialization();
        }

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.OnShutdown()
        {
            OnShutdown();
        }

        Microsoft.Office.Core.IRibbonExtensibility Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.CreateRibbonExtensibilityObject()
        {
            return CreateRibbonExtensibilityObject();
        }
    }

    public partial interface CustomTaskPane
    {
        bool Visible { get; set; }

        Microsoft.Office.Core.MsoCTPDockPosition DockPosition { get; set; }

        int Width { get; set; }

        int Height { get; set; }

        event EventHandler VisibleChanged;
    }

    public partial interface CustomTaskPaneCollection : IDisposable
    {
        CustomTaskPane Add(UserControl control, string title, object window);

        bool Remove(CustomTaskPane customTaskPane);

        void BeginInit();

        void EndInit();
    }

    public partial interface SmartTagCollection : IDisposable
    {
        void BeginInit();

        void EndInit();
    }

    public partial interface Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent);

        SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent);

        Ribbon.RibbonFactory GetRibbonFactory();
    }

    public partial interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }

        void FillCachedData(object component);

        void StartCaching(object component, string propertyName);

        void StopCaching(object component, string propertyName);

        bool IsCached(object component, string propertyName);

        bool NeedsFill(object component, string propertyName);
    }

    public partial interface IHostItemProvider
    {
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public partial interface ApplicationFactory : Microsoft.Office.Tools.Factory
    {
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public partial interface RibbonFactory
    {
    }

    public abstract partial class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
        }
    }

    public partial interface IEntryPoint
    {
        void Initialize();

        void InitializeDataBindings();

        void FinishInitialization();

        void OnShutdown();

        Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject();
    }
}
