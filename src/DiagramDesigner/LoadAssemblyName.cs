/*
 * Loads known helper assemblies from the robot path when an error message names them, trying each
 * one at most once for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DiagramDesigner
{
    public class LoadAssemblyName
    {
        static Dictionary<string, string> AssemblyNames = new Dictionary<string, string>()
        {
            { "BasicClasses", "BasicClasses.dll" }
        };

        static List<string> LoadedAssemblies = new List<string>();
        /// <summary>
        /// Returns true only when a listed name appears in the message and has not been tried
        /// before. The name is recorded before loading, so a failed load is never retried. A
        /// message that matches no name is logged, and any exception gives false.
        /// </summary>
        internal static bool LoadFromException(string message)
        {
            try
            {
                foreach (KeyValuePair<string, string> kvp in AssemblyNames)
                {
                    if (message.IndexOf(kvp.Key, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        if (LoadedAssemblies.Contains(kvp.Key))
                        {
                            return false;
                        }
                        LoadedAssemblies.Add(kvp.Key);
                        LoadAssembly(kvp.Key, kvp.Value);
                        return true;
                    }
                }

                App.cLog.Log(message);
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static void LoadAssembly(string name, string relatedpath)
        {
            try
            {
                // Load errors are swallowed here, so the caller's true only means that a load was
                // attempted.
                string fullpath = Path.Combine(MainHelpers.Paths.PathRobot, relatedpath);
                Assembly.LoadFrom(fullpath);
            }
            catch
            {

            }
        }
    }
}
