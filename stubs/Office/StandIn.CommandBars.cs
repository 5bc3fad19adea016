// Stands in for Office's command bars as Excel exposes them: named menus ("Cell", the cell
// right-click menu, among them), each with a list of controls to which buttons can be added and
// from which they can be deleted. Execute is what a host calls in place of the user's click.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Office.Core;

namespace OfficeStandIn
{
    public sealed partial class CommandBarList : CommandBars
    {
        private readonly Dictionary<string, CommandBar> _bars = new Dictionary<string, CommandBar>(StringComparer.OrdinalIgnoreCase);

        public CommandBarList(params string[] names)
        {
            foreach (string name in names)
            {
                _bars.Add(name, new CommandBarMenu());
            }
        }

        /// <summary>Like Excel, an unknown name throws.</summary>
        public CommandBar this[object Index]
        {
            get
            {
                CommandBar bar;
                if (_bars.TryGetValue(Convert.ToString(Index), out bar))
                {
                    return bar;
                }

                throw new ArgumentException("There is no command bar named " + Index + ".");
            }
        }
    }

    public sealed partial class CommandBarMenu : CommandBar
    {
        private readonly CommandBarControlList _controls = new CommandBarControlList();

        public CommandBarControls Controls
        {
            get { return _controls; }
        }
    }

    public sealed partial class CommandBarControlList : CommandBarControls
    {
        private readonly List<CommandBarControl> _controls = new List<CommandBarControl>();

        /// <summary>Adds a button at the end; the stand-in makes no other control type.</summary>
        public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            if (!(Type is Missing) && Convert.ToInt32(Type) != (int)MsoControlType.msoControlButton)
            {
                throw new NotSupportedException("The stand-in command bars hold buttons only.");
            }

            CommandBarButtonControl button = new CommandBarButtonControl(this);
            _controls.Add(button);
            return button;
        }

        public IEnumerator GetEnumerator()
        {
            return new List<CommandBarControl>(_controls).GetEnumerator();
        }

        internal void Remove(CommandBarControl control)
        {
            _controls.Remove(control);
        }
    }

    public sealed partial class CommandBarButtonControl : CommandBarButton
    {
        private readonly CommandBarControlList _owner;

        public CommandBarButtonControl(CommandBarControlList owner)
        {
            _owner = owner;
        }

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public string Tag { get; set; } = string.Empty;

        public string Caption { get; set; } = string.Empty;

        public void Delete(object Temporary)
        {
            _owner.Remove(this);
        }

        public void Execute()
        {
            bool cancelDefault = false;
            Click?.Invoke(this, ref cancelDefault);
        }
    }
}
