using System.Runtime.Serialization;

namespace MEPFilterManager
{
    // Settings for sheets from views, named and numbered with the office
    // formats.

    [DataContract]
    public class SheetSettings
    {
        [DataMember] public string TitleBlock { get; set; }       // "" = no title block
        [DataMember] public string NumberPrefix { get; set; }     // e.g. "M-"
        [DataMember] public string StartNumber { get; set; }      // "101"
        [DataMember] public string NamePattern { get; set; }      // e.g. "{view}"

        /// <summary>
        /// New instance each call. Deserializing runs no constructor, so members missing from saved
        /// data come back null, not these defaults.
        /// </summary>
        public static SheetSettings Default()
        {
            return new SheetSettings
            {
                TitleBlock = "", NumberPrefix = "M-", StartNumber = "101",
                NamePattern = "{view}"
            };
        }
    }
}
