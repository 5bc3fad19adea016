// Stands in for the VSTO runtime's side of a loaded add-in: the factory that makes its custom task
// pane and smart tag collections, the service provider that hands it the Excel application, the
// custom task panes themselves (kept in memory, not drawn), and the ribbon UI and controls Office
// passes to the ribbon callbacks.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;

namespace OfficeStandIn
{
    public sealed partial class StandInFactory : Microsoft.Office.Tools.Excel.ApplicationFactory
    {
        /// <summary>The last task pane collection made, so a host can see the add-in's panes.</summary>
        public TaskPaneCollection TaskPanes { get; private set; }

        /// <summary>
        /// Every argument is ignored here, unlike VSTO's factory; each call also replaces
        /// TaskPanes, so a host sees only the last collection made.
        /// </summary>
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            TaskPanes = new TaskPaneCollection();
            return TaskPanes;
        }

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new SmartTags();
        }

        public RibbonFactory GetRibbonFactory()
        {
            return new StandInRibbonFactory();
        }
    }

    public sealed partial class HostServices : IServiceProvider
    {
        private readonly ExcelApplication _application;

        public HostServices(ExcelApplication application)
        {
            _application = application;
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(Microsoft.Office.Interop.Excel.Application) ? _application : null;
        }
    }

    public sealed partial class TaskPane : CustomTaskPane
    {
        private bool _visible;

        public TaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
        }

        public event EventHandler VisibleChanged;

        public UserControl Control { get; }

        public string Title { get; }

        public object Window { get; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible == value)
                {
                    return;
                }

                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;

        public int Width { get; set; }

        public int Height { get; set; }
    }

    public sealed partial class TaskPaneCollection : CustomTaskPaneCollection
    {
        private readonly List<TaskPane> _panes = new List<TaskPane>();

        public IList<TaskPane> Panes
        {
            get { return _panes.AsReadOnly(); }
        }

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            TaskPane pane = new TaskPane(control, title, window);
            _panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            return _panes.Remove(customTaskPane as TaskPane);
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
            _panes.Clear();
        }
    }

    public sealed partial class SmartTags : SmartTagCollection
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed partial class StandInRibbonFactory : RibbonFactory
    {
    }

    /// <summary>Records the controls the add-in asks Office to redraw.</summary>
    public sealed partial class RibbonUI : IRibbonUI
    {
        private readonly List<string> _invalidated = new List<string>();

        public IList<string> Invalidated
        {
            get { return _invalidated.AsReadOnly(); }
        }

        /// <summary>
        /// In Office this makes the control's callbacks be asked again; here the ID is only
        /// appended, repeats included, and no callback runs.
        /// </summary>
        public void InvalidateControl(string ControlID)
        {
            _invalidated.Add(ControlID);
        }
    }

    public sealed partial class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
