using System;
using System.Runtime.InteropServices;

namespace BrareLor.ExcelAddIn
{
    internal static class ComReference
    {
        /// <summary>
        /// Releases the runtime wrapper of an Excel object now rather than at the next garbage
        /// collection. Null and objects that are not COM wrappers are left alone; failures are
        /// ignored.
        /// </summary>
        public static void Release(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception)
            {
            }
        }
    }
}
