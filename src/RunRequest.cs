/*
 * Holds the options for one filter run as plain public fields, with no validation or defaults of
 * its own.
 */
using System.Collections.Generic;

namespace MEPFilterManager
{
    public class RunRequest
    {
        public FilterTemplate Template;
        public string Prefix;
        public bool ActiveView;
        public List<object> ViewIds;
        public RunMode Mode;
        public bool UseViewTemplate;
        public bool Reorder;
    }
}
