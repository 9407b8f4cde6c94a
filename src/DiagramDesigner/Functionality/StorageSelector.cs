/*
 * Keeps a list of stored selectors with one entry per selector hash, and converts the list to a
 * string and back. Add merges an entry whose hash is already present into the existing entry.
 * Serialize writes each entry's XML one after another with no separator. Deserialize splits that
 * text again, one fragment at a time, through IsXML and XmlSerializer.
 */
using DiagramDesigner.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace DiagramDesigner.Functionality
{
    public class StorageSelectorsCollection : List<StorageSelector>
    {
        /// <summary>
        /// Hides List.Add rather than overriding it, so only calls made through a
        /// StorageSelectorsCollection reference go through this check. Entries with a null Selector
        /// or an empty hash are dropped. A matching hash updates ThumbImageID and Snapshot of the
        /// existing entry, keeps its Selector and Created, and passes its index to
        /// ClassSystem.MoveLast instead of adding.
        /// </summary>
        public void Add(StorageSelector sel)
        {
            try
            {
                if (sel == null) return;
                string hash = sel.Hash;
                if (hash.Length == 0) return;
                bool addBase = true;
                for (int i = 0; i < this.Count; i++)
                {
                    string hsh = this[i].Hash;
                    if (hsh == hash)
                    {
                        this[i].ThumbImageID = sel.ThumbImageID;
                        this[i].Snapshot = sel.Snapshot;
                        DiagramDesigner.ClassSystem.MoveLast(this, i);
                        addBase = false;
                        break;
                    }
                }
                if (addBase) base.Add(sel);
            }
            catch
            {

            }
        }

        public void AddRange(StorageSelector[] listSel)
        {
            // Each element goes through the hash-checked Add, so duplicates within the array
            // collapse into one entry.
            foreach(StorageSelector sel in listSel)
            {
                this.Add(sel);
            }
        }
        /// <summary>
        /// Linear search that returns the first entry whose hash matches the selector's, or null.
        /// </summary>
        internal StorageSelector Find(ToolboxDesigner.Core.Selector sel)
        {
            if (sel == null) return null;
            string hash = sel.Hash;
            for (int i = 0; i < this.Count; i++)
            {
                string hsh = this[i].Hash;
                if (hsh == hash)
                {
                    return this[i];
                }
            }
            return null;
        }
        public string Serialize()
        {
            StringBuilder result = new StringBuilder();
            for(int i=0;i< this.Count; i++)
            {
                result.Append(this[i].Serialize());
            }
            return result.ToString();
        }
        /// <summary>
        /// Each fragment that IsXML yields is deserialized on its own; a fragment that fails is
        /// skipped and the rest still load. The loop ends when IsXML returns false.
        /// </summary>
        internal static StorageSelector[] Deserialize(string value)
        {
            List<StorageSelector> result = new List<StorageSelector>();
            try
            {
                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(StorageSelector));
                StringBuilder xml = new StringBuilder(value);
                while (true)
                {
                    string res;
                    if (xml.IsXML(out res))
                    {
                        try
                        {
                            using (System.IO.StringReader sReader = new System.IO.StringReader(res))
                            {
                                StorageSelector option = (StorageSelector)xmlSerializer.Deserialize(sReader);
                                result.Add(option);
                            }
                        }
                        catch {}
                    }else
                    {
                        break;
                    }
                }
            }
            catch { }
            return result.ToArray();
        }
    }
    [XmlRoot("StorageSelector")]
    public class StorageSelector
    {
        /// <summary>
        /// Selector is copied through its own Copy; the string fields are immutable, so sharing
        /// them is enough.
        /// </summary>
        internal StorageSelector Copy()
        {
            StorageSelector result = new StorageSelector();
            result.Selector = Selector.Copy();
            result.ThumbImageID = ThumbImageID;
            result.Snapshot = Snapshot;
            result.Created = Created;
            return result;
        }

        /// <summary>
        /// Derived from Selector, so it is not written to XML; a missing Selector gives an empty
        /// hash.
        /// </summary>
        [XmlIgnore]
        public string Hash
        {
            get
            {
                return Selector?.Hash ?? "";
            }
        }

        public string Serialize()
        {
            return this.ToXElement().ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Created is the text shown wherever the entry is displayed as a string.
        /// </summary>
        public override string ToString()
        {
            return Created ?? "";
        }
        public ToolboxDesigner.Core.Selector Selector { get; set; } = null;
        public string ThumbImageID { get; set; } = "";
        public string Snapshot { get; set; } = "";
        public string Created { get; set; } = "";
    }
}
