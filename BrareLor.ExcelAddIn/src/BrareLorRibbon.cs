/*
 * Connects the add-in to the Excel Ribbon through Office's IRibbonExtensibility callbacks.
 * GetCustomUI supplies the ribbon XML from an embedded resource, and Ribbon_Load stores the ribbon
 * object in a static instance. The other callbacks either read fresh settings or forward clicks to
 * AddInActions. RefreshHomeGroup has an effect only after Ribbon_Load and before Shutdown, which
 * clears the stored references.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrareLor.ExcelAddIn
{
    [ComVisible(true)]
    public sealed class BrareLorRibbon : Microsoft.Office.Core.IRibbonExtensibility
    {
        /// <summary>
        /// Set by Ribbon_Load so static callers can reach the live ribbon; null before load and
        /// after Shutdown.
        /// </summary>
        private static BrareLorRibbon current;
        private Microsoft.Office.Core.IRibbonUI ribbon;
        private SynchronizationContext context;

        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("BrareLor.ExcelAddIn.BrareLorRibbon.xml");
        }

        public void Ribbon_Load(Microsoft.Office.Core.IRibbonUI ribbonUI)
        {
            this.ribbon = ribbonUI;
            this.context = SynchronizationContext.Current;
            current = this;
        }

        public stdole.IPictureDisp LoadImage(string imageId)
        {
            return RibbonImageLoader.Load(imageId);
        }

        /// <summary>Whether the Home tab Lookup button should appear (per-user setting).</summary>
        public bool HomeButton_GetVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                // Reads the settings file on every call, so a changed setting shows once the
                // control is invalidated; any read error hides the button.
                return AddInSettings.Load().ShowLookupOnHomeTab;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Lookup button caption from settings (fallback "Lookup").</summary>
        public string HomeButton_GetLabel(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                // A blank or control-only caption resolves to "Lookup", as does any failure to
                // read settings.
                return AddInSettings.ResolveHomeTabLabel(AddInSettings.Load().HomeTabLookupLabel);
            }
            catch (Exception)
            {
                return "Lookup";
            }
        }

        /// <summary>
        /// Invalidates the Home tab Lookup button so its visibility and caption are re-read.
        /// Call after settings change.
        /// </summary>
        internal static void RefreshHomeGroup()
        {
            BrareLorRibbon instance = current;
            Microsoft.Office.Core.IRibbonUI ribbonUi = instance != null ? instance.ribbon : null;
            if (ribbonUi == null)
            {
                return;
            }

            try
            {
                // Invalidation makes Office query this control's callbacks again, which reload the
                // settings file.
                ribbonUi.InvalidateControl("buttonLookupCellHome");
            }
            catch (Exception)
            {
                // Ribbon may be tearing down
            }
        }

        public void Lookup_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            AddInActions.OpenLookupFromActiveCellOrBlank();
        }

        public void Settings_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            AddInActions.OpenSettings();
        }

        public void License_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            AddInActions.OpenLicense();
        }

        public void About_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            AddInActions.OpenAbout();
        }

        /// <summary>
        /// Drops the cached ribbon reference.
        /// </summary>
        internal static void Shutdown()
        {
            BrareLorRibbon instance = current;
            if (instance != null)
            {
                instance.ribbon = null;
                instance.context = null;
            }

            current = null;
        }

        private static string GetResourceText(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Compares resource names case-insensitively; null is returned when nothing matches.
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (string.Equals(resourceName, name, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            return null;
        }
    }
}
