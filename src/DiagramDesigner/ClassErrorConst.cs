/*
 * Loads a table of error constants from a semicolon-separated CSV embedded in the assembly, which
 * has a header row and columns name, English and Russian. The table is loaded once, at
 * construction, into Items. Processed then replaces each constant name found in a message with its
 * English text, or with the Russian text when the current UI culture's language is "ru". If
 * loading fails, Items stays empty and Processed returns messages unchanged.
 */
using LumenWorks.Framework.IO.Csv;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace DiagramDesigner
{
    public class ClassErrorConst
    {
        public List<ErrorConstItem> Items = new List<ErrorConstItem>();

        public ClassErrorConst()
        {
            Initialize();
        }

        private void Initialize()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = "DiagramDesigner.Resources.ERRORCONST.csv";

                using (var table = new DataTable())
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                using (var csv = new CsvReader(reader, true, ';'))
                {
                    table.Load(csv);
                    foreach (DataRow row in table.Rows)
                    {
                        ErrorConstItem item = new ErrorConstItem();
                        item.Name = string.Format("{0}", row[0]);
                        item.EN = string.Format("{0}", row[1]);
                        item.RU = string.Format("{0}", row[2]);
                        Items.Add(item);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Items are applied in table order on the text as it has already been changed, so a later
        /// name can match inside text that an earlier replacement put in.
        /// </summary>
        internal string Processed(string value)
        {
            string name = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();

            foreach (var item in Items)
            {
                if (value.Contains(item.Name))
                {
                    var disp = item.EN;
                    // The Russian text is used only for language code "ru". Every other culture
                    // gets the English text.
                    if (name == "ru")
                        disp = item.RU;
                    value = value.Replace(item.Name, disp);
                }
            }
            return value;
        }
    }

    public class ErrorConstItem
    {
        public string Name { get; set; } = "";
        public string EN { get; set; } = "";
        public string RU { get; set; } = "";
    }
}
