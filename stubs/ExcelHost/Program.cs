// Stands in for Excel as the host of a VSTO add-in: it loads the built add-in, runs VSTO's
// lifecycle against the in-memory Excel of stubs/Office, calls the ribbon's callbacks by the names
// in the ribbon XML, and turns a user's commands on stdin into what Excel would do, printing what
// the add-in did in reply. Usage: BrareLor.ExcelHost [path of BrareLor.ExcelAddIn.dll]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using OfficeStandIn;

namespace BrareLor.ExcelHost
{
    /// <summary>Excel's side of one loaded add-in: the application it gets and the lifecycle it goes through.</summary>
    public sealed class AddInHost
    {
        private readonly IEntryPoint _entryPoint;

        /// <summary>Finds the add-in's entry class, as Excel does, by its StartupObject attribute.</summary>
        public AddInHost(Assembly addIn)
        {
            Excel = new ExcelApplication();
            ((ExcelWindow)Excel.ActiveWindow).Sheet = (ExcelWorksheet)Excel.Cell(1, 1).Worksheet;
            Factory = new StandInFactory();
            Type entry = LoadableTypes(addIn).Single(t => t.IsDefined(typeof(StartupObjectAttribute), false));
            _entryPoint = (IEntryPoint)Activator.CreateInstance(entry, Factory, new HostServices(Excel));
        }

        public ExcelApplication Excel { get; }

        public StandInFactory Factory { get; }

        public RibbonCallbacks Ribbon { get; private set; }

        /// <summary>VSTO's start (its Startup event comes last), then the ribbon Office asks for and loads.</summary>
        public void Start()
        {
            _entryPoint.Initialize();
            _entryPoint.InitializeDataBindings();
            _entryPoint.FinishInitialization();
            Ribbon = new RibbonCallbacks(_entryPoint.CreateRibbonExtensibilityObject());
            Ribbon.Load();
        }

        /// <summary>Raises the add-in's Shutdown, as Excel does when it closes.</summary>
        public void Stop()
        {
            _entryPoint.OnShutdown();
        }

        /// <summary>Without WPF (under Mono) the add-in's WPF classes do not load; the rest still do.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly addIn)
        {
            try
            {
                return addIn.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>The entries of a right-click menu, as the user sees them.</summary>
        public List<CommandBarButtonControl> MenuEntries(string menu)
        {
            return Excel.CommandBars[menu].Controls.Cast<CommandBarButtonControl>().ToList();
        }
    }

    /// <summary>
    /// Office's side of the ribbon: it reads the add-in's ribbon XML and calls every callback by the
    /// name given there, with the arguments and return type Office uses for that kind of callback.
    /// </summary>
    public sealed class RibbonCallbacks
    {
        private static readonly Dictionary<string, Type[]> Signatures = new Dictionary<string, Type[]>
        {
            // The return type first, then the parameters.
            { "onLoad", new[] { typeof(void), typeof(IRibbonUI) } },
            { "loadImage", new[] { typeof(stdole.IPictureDisp), typeof(string) } },
            { "onAction", new[] { typeof(void), typeof(IRibbonControl) } },
            { "getVisible", new[] { typeof(bool), typeof(IRibbonControl) } },
            { "getLabel", new[] { typeof(string), typeof(IRibbonControl) } },
        };

        private readonly IRibbonExtensibility _ribbon;
        private readonly XElement _ui;

        public RibbonCallbacks(IRibbonExtensibility ribbon)
        {
            _ribbon = ribbon;
            _ui = XElement.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
        }

        public RibbonUI UI { get; } = new RibbonUI();

        public IEnumerable<XElement> Buttons
        {
            // Only elements named button count, whether on a group or inside a menu or
            // splitButton. Office also shows and calls controls such as toggleButton, checkBox and
            // gallery, which this host never lists, draws or presses.
            get { return _ui.Descendants().Where(e => e.Name.LocalName == "button"); }
        }

        /// <summary>Every callback the XML names.</summary>
        public IEnumerable<XAttribute> Callbacks
        {
            get { return _ui.DescendantsAndSelf().Attributes().Where(a => Signatures.ContainsKey(a.Name.LocalName)); }
        }

        /// <summary>The public method Office would call for the callback; null when it has no such method.</summary>
        public MethodInfo Find(XAttribute callback)
        {
            Type[] signature = Signatures[callback.Name.LocalName];
            MethodInfo method = _ribbon.GetType().GetMethod(callback.Value, BindingFlags.Public | BindingFlags.Instance, null, signature.Skip(1).ToArray(), null);
            return method != null && method.ReturnType == signature[0] ? method : null;
        }

        /// <summary>Fails, as Office does, when no public method has the name and signature.</summary>
        public object Call(XAttribute callback, object argument)
        {
            MethodInfo method = Find(callback);
            if (method == null)
                throw new MissingMethodException("The ribbon has no " + callback.Name.LocalName + " callback " + callback.Value + ".");
            try
            {
                return method.Invoke(_ribbon, new[] { argument });
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception hands a callback's own failure to the caller, so
                // a press or a load stops there. Office instead hides callback errors unless the
                // user turns on its option to show add-in user interface errors.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Office's load: onLoad with the ribbon UI, then loadImage for each image the buttons name.</summary>
        public void Load()
        {
            // A ribbon XML without an onLoad attribute stops the load here with an exception,
            // because the null attribute reaches Find. Office loads a ribbon that names no onLoad,
            // and one whose buttons name images without a loadImage.
            Call(_ui.Attribute("onLoad"), UI);
            foreach (string image in Buttons.Select(b => (string)b.Attribute("image")).Where(i => i != null).Distinct())
                Call(_ui.Attribute("loadImage"), image);
        }

        public XElement Button(string id)
        {
            return Buttons.FirstOrDefault(b => (string)b.Attribute("id") == id);
        }

        public string Label(XElement button)
        {
            XAttribute getLabel = button.Attribute("getLabel");
            // getLabel is called every time a label is shown, listed or reported. Office calls it
            // once and keeps the result until the add-in invalidates the control or the whole
            // ribbon.
            return getLabel != null ? (string)Call(getLabel, Control(button)) : (string)button.Attribute("label");
        }

        public bool Visible(XElement button)
        {
            XAttribute getVisible = button.Attribute("getVisible");
            // Only getVisible is consulted. Office also hides a button whose XML says
            // visible="false", but this host counts such a button as visible.
            return getVisible == null || (bool)Call(getVisible, Control(button));
        }

        public void Press(XElement button)
        {
            Call(button.Attribute("onAction"), Control(button));
        }

        private static RibbonControl Control(XElement button)
        {
            return new RibbonControl((string)button.Attribute("id"));
        }
    }

    /// <summary>The add-in's message boxes as the user meets them: read, then answered with a button.</summary>
    public static class Messages
    {
        public static Form Open()
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Modal);
        }

        /// <summary>Mono's message box keeps its text in a field of its own; elsewhere the caption is all there is.</summary>
        public static string Text(Form dialog)
        {
            FieldInfo field = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? dialog.Text : Convert.ToString(field.GetValue(dialog));
        }

        public static IEnumerable<string> Buttons(Form dialog)
        {
            return dialog.Controls.OfType<Button>().Select(b => b.Text.Replace("&", string.Empty));
        }

        /// <summary>False when the message has no such button.</summary>
        public static bool Answer(Form dialog, string button)
        {
            Button choice = dialog.Controls.OfType<Button>().FirstOrDefault(b => string.Equals(b.Text.Replace("&", string.Empty), button, StringComparison.OrdinalIgnoreCase));
            if (choice == null)
                return false;
            choice.PerformClick();
            return true;
        }
    }

    /// <summary>The user at the keyboard: commands from stdin, run on Excel's UI thread.</summary>
    internal sealed class Session
    {
        private const int ShownRows = 30;
        private const int ShownColumns = 20;
        private const string Help =
            "commands: put <cell> <value> | select <cell> | ribbon | press <button id> | menu | menu <entry> |\n" +
            "          activate | close | cells | quit      (while a message is open: its button, e.g. ok, yes, no)";

        private readonly AddInHost _host;
        private readonly Dictionary<string, string> _cells = new Dictionary<string, string>();
        private readonly Dictionary<Form, string> _windows = new Dictionary<Form, string>();
        private readonly System.Windows.Forms.Timer _watch = new System.Windows.Forms.Timer { Interval = 100 };
        private string _menu = string.Empty;
        private string _panes = string.Empty;
        private int _invalidated;
        private bool _stopped;

        public Session(AddInHost host)
        {
            _host = host;
        }

        public void Run()
        {
            Console.WriteLine("Excel stand-in: starting the add-in");
            _host.Start();
            Console.WriteLine("add-in started");
            Report();
            ShowRibbon();
            Console.WriteLine(Help);

            SynchronizationContext ui = new WindowsFormsSynchronizationContext();
            new Thread(() => ReadCommands(ui)) { IsBackground = true }.Start();
            // Also catches what the add-in does on its own, such as a value written from the viewer.
            _watch.Tick += (_, __) =>
            {
                Report();
                WatchWindows();
            };
            _watch.Start();
            Application.Run();
        }

        private void ReadCommands(SynchronizationContext ui)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line.Trim();
                ui.Post(_ => Execute(command), null);
            }
            ui.Post(_ => Execute("quit"), null);
        }

        private void Execute(string line)
        {
            if (_stopped || line.Length == 0)
                return;

            Form dialog = Messages.Open();
            if (dialog != null)
            {
                Answer(dialog, line);
                return;
            }

            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "put":
                        int[] target = ParseCell(words.Length > 1 ? words[1] : string.Empty);
                        _host.Excel.Cell(target[0], target[1]).Value2 = words.Length > 2 ? words[2] : null;
                        break;
                    case "select":
                        // Only a single cell such as B2 parses; "B2:C3" fails because "2:C3" is
                        // not a row number. Excel lets the user select a whole range.
                        int[] cell = ParseCell(rest);
                        _host.Excel.Select(cell[0], cell[1]);
                        Console.WriteLine("selected " + rest.ToUpperInvariant());
                        break;
                    case "ribbon":
                        ShowRibbon();
                        break;
                    case "press":
                        Press(rest);
                        break;
                    case "menu":
                        Menu(rest);
                        break;
                    case "activate":
                        _host.Excel.ActivateWindow();
                        Console.WriteLine("window activated");
                        break;
                    case "close":
                        Console.WriteLine(_host.Excel.CloseWorkbook() ? "closing the workbook was cancelled" : "workbook closed");
                        break;
                    case "cells":
                        ShowCells();
                        break;
                    case "quit":
                        Quit();
                        return;
                    default:
                        Console.WriteLine(Help);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
            }
            Report();
        }

        private void Press(string id)
        {
            // Only a missing or hidden button is refused. Office also refuses a click on a button
            // that enabled="false" or its getEnabled callback disables, which this host never
            // checks.
            XElement button = _host.Ribbon.Button(id);
            if (button == null)
                Console.WriteLine("no ribbon button " + id + " (see: ribbon)");
            else if (!_host.Ribbon.Visible(button))
                Console.WriteLine("button " + id + " is hidden");
            else
            {
                Console.WriteLine("pressed " + _host.Ribbon.Label(button) + " (" + button.Attribute("onAction").Value + ")");
                _host.Ribbon.Press(button);
            }
        }

        private void Menu(string entry)
        {
            List<CommandBarButtonControl> entries = _host.MenuEntries("Cell");
            if (entry.Length == 0)
            {
                Console.WriteLine("cell menu: " + (entries.Count == 0 ? "(nothing added)" : string.Join(" | ", entries.Select(e => e.Caption))));
                return;
            }

            CommandBarButtonControl button = entries.FirstOrDefault(e => string.Equals(e.Caption, entry, StringComparison.OrdinalIgnoreCase));
            if (button == null)
            {
                Console.WriteLine("the cell menu has no entry " + entry);
                return;
            }

            Console.WriteLine("clicked " + button.Caption + " in the cell menu");
            button.Execute();
        }

        private void Quit()
        {
            _stopped = true;
            _watch.Stop();
            Console.WriteLine("Excel stand-in: shutting the add-in down");
            try
            {
                _host.Stop();
                Console.WriteLine("add-in shut down");
            }
            catch (Exception ex)
            {
                Console.WriteLine("shutdown failed: " + ex);
            }
            Report();
            Application.ExitThread();
        }

        private void ShowRibbon()
        {
            foreach (XElement button in _host.Ribbon.Buttons)
            {
                string id = (string)button.Attribute("id");
                string tab = (string)button.Ancestors().First(a => a.Name.LocalName == "tab").Attribute("label") ?? "Home";
                try
                {
                    Console.WriteLine("ribbon " + tab + ": " + id + " '" + _host.Ribbon.Label(button) + "'" + (_host.Ribbon.Visible(button) ? string.Empty : " (hidden)"));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ribbon " + tab + ": " + id + " callback failed: " + ex.Message);
                }
            }
        }

        private void ShowCells()
        {
            Console.WriteLine("active cell " + Address(_host.Excel.ActiveCell));
            foreach (KeyValuePair<string, string> cell in _cells)
                Console.WriteLine(cell.Key + " = " + cell.Value);
        }

        /// <summary>Prints what changed on the sheet, in the cell menu, the task panes and the ribbon.</summary>
        private void Report()
        {
            // Changes are looked for only in A1:T30, 30 rows by 20 columns. A value the add-in
            // writes anywhere else on the sheet is never reported, though Excel's sheet goes far
            // beyond these cells.
            for (int row = 1; row <= ShownRows; row++)
            {
                for (int column = 1; column <= ShownColumns; column++)
                {
                    string name = ColumnName(column) + row;
                    object raw = _host.Excel.Cell(row, column).Value2;
                    string value = raw == null ? null : Convert.ToString(raw);
                    string before;
                    _cells.TryGetValue(name, out before);
                    if (before == value)
                        continue;
                    Console.WriteLine("sheet: " + name + " = " + (value ?? "(empty)"));
                    if (value == null)
                        _cells.Remove(name);
                    else
                        _cells[name] = value;
                }
            }

            string menu = string.Join(" | ", _host.MenuEntries("Cell").Select(e => e.Caption));
            if (menu != _menu)
                Console.WriteLine("cell menu: " + (menu.Length == 0 ? "(nothing added)" : menu));
            _menu = menu;

            TaskPaneCollection collection = _host.Factory.TaskPanes;
            string panes = collection == null ? string.Empty : string.Join(" | ", collection.Panes.Select(p => "'" + p.Title + "' " + (p.Visible ? "shown" : "hidden")));
            if (panes != _panes)
                Console.WriteLine("task panes: " + (panes.Length == 0 ? "(none)" : panes));
            _panes = panes;

            RibbonUI ribbon = _host.Ribbon == null ? null : _host.Ribbon.UI;
            for (; ribbon != null && _invalidated < ribbon.Invalidated.Count; _invalidated++)
            {
                XElement button = _host.Ribbon.Button(ribbon.Invalidated[_invalidated]);
                Console.WriteLine("ribbon redraws " + ribbon.Invalidated[_invalidated] + (button == null ? string.Empty : ": '" + _host.Ribbon.Label(button) + "'" + (_host.Ribbon.Visible(button) ? string.Empty : " (hidden)")));
            }
        }

        /// <summary>Reports the windows the add-in opens: messages with their buttons, and where others are on screen.</summary>
        private void WatchWindows()
        {
            List<Form> open = OpenWindows();
            foreach (Form form in open)
            {
                string state = form.Modal
                    ? "message '" + form.Text + "': " + Messages.Text(form) + "  " + string.Join(" ", Messages.Buttons(form).Select(b => "[" + b + "]"))
                    : "window " + form.GetType().Name + " at " + form.Bounds;
                string before;
                if (_windows.TryGetValue(form, out before) && before == state)
                    continue;
                _windows[form] = state;
                Console.WriteLine(state);
            }
            foreach (Form gone in _windows.Keys.Where(f => !open.Contains(f)).ToList())
            {
                if (_windows[gone].StartsWith("window ", StringComparison.Ordinal))
                    Console.WriteLine("window " + gone.GetType().Name + " hidden");
                _windows.Remove(gone);
            }
        }

        private void Answer(Form dialog, string line)
        {
            WatchWindows();
            Console.WriteLine(Messages.Answer(dialog, line) ? "answered " + line : "a message is open; answer with one of its buttons");
        }

        private static List<Form> OpenWindows()
        {
            return Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
        }

        private static int[] ParseCell(string address)
        {
            string letters = new string(address.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
            int row;
            if (letters.Length == 0 || !int.TryParse(address.Substring(letters.Length), out row))
                throw new FormatException("'" + address + "' is not a cell such as B2.");
            return new[] { row, letters.Aggregate(0, (column, letter) => column * 26 + letter - 'A' + 1) };
        }

        private static string ColumnName(int column)
        {
            string name = string.Empty;
            for (; column > 0; column = (column - 1) / 26)
                name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }

        private static string Address(Microsoft.Office.Interop.Excel.Range cell)
        {
            return cell == null ? "(none)" : ColumnName(cell.Column) + cell.Row;
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrareLor.ExcelAddIn.dll");
            // The add-in's own breadcrumbs (ShutdownTrace) are part of what it did.
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
            Trace.AutoFlush = true;
            try
            {
                new Session(new AddInHost(Assembly.LoadFrom(path))).Run();
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Excel stand-in: the add-in could not run: " + ex);
                return 1;
            }
        }
    }
}
