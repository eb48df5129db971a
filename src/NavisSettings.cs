using System;
using System.IO;
using System.Runtime.Serialization;
using Autodesk.Revit.DB;

namespace MEPFilterManager
{
    /// <summary>
    /// The remembered choices of the Navisworks export, kept as a small JSON file.
    /// </summary>
    [DataContract]
    public sealed class NavisSettings
    {
        const string FileName = "navis.json";

        /// <summary>Open Windows Explorer at the export folder when the export has finished.</summary>
        [DataMember]
        public bool OpenFolder;
        /// <summary>Export only the elements visible in the active view (default: entire model).</summary>
        [DataMember]
        public bool ViewScope;
        /// <summary>The grouping choice, 0 to 2 (default 1).</summary>
        [DataMember]
        public int Grouping;

        /// <summary>The folder the last successful export of this model was written to (otherwise we start from the standard folder).</summary>
        [DataMember]
        public string LastFolder;
        /// <summary>Which model LastFolder belongs to; a different Revit document gets the standard folder.</summary>
        [DataMember]
        public string LastModel;

        public NavisSettings()
        {
            SetDefaults();
        }

        /// <summary>Defaults are applied BEFORE the JSON is read, so values missing from the file keep this initialisation.</summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        void SetDefaults()
        {
            OpenFolder = true;
            ViewScope = false;
            Grouping = 1;
            LastFolder = "";
            LastModel = "";
        }

        public static NavisSettings Load()
        {
            NavisSettings loaded = LocalJson.Load<NavisSettings>(FileName);
            // A Grouping outside 0 to 2, such as 5 from a hand-edited or older file, falls back to
            // the default 1, so callers only ever see 0, 1 or 2.
            if (loaded.Grouping < 0 || loaded.Grouping > 2) loaded.Grouping = 1;
            return loaded;
        }

        public void Save()
        {
            string why;
            LocalJson.Save(FileName, this, out why);
        }

        /// <summary>
        /// The folder to start the dialog in: the last export of THIS model if it still
        /// exists, otherwise the standard folder.
        /// </summary>
        public string FolderFor(Document doc)
        {
            try
            {
                // The folder is reused only for the same model name, compared ignoring case, and
                // only while it still exists on disk.
                if (!string.IsNullOrEmpty(LastFolder) && String.Equals(LastModel, RevitCommon.DefaultName(doc), StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(LastFolder))
                    return LastFolder;
            }
            catch { }

            // Reached on any mismatch, on a missing folder, and when the name lookup or the path
            // check throws.
            return RevitCommon.DefaultFolder(doc);
        }

        /// <summary>Remember where a model was exported to.</summary>
        public void Remember(Document doc, string folder)
        {
            // A null folder is stored as "", which FolderFor treats as nothing remembered.
            LastFolder = folder ?? "";
            LastModel = RevitCommon.DefaultName(doc);
            Save();
        }
    }
}
