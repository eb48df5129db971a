/*
 * Builds the built-in configuration and holds the fixed lists of parameter names, operators and
 * category ids that go with it. Build creates a Config, adds five filter templates, fills the
 * other settings sections from their own Default() factories, and calls SyncWorksetRules last.
 * Each template pairs a category list with FilterDef rules made by FilterDef.Create, using the
 * name constants below as the rule's parameter. Build reads the static arrays declared at the
 * bottom of the class, which the type initializer has already filled before any static method
 * runs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MEPFilterManager
{
    /// <summary>
    /// Built-in system configuration. Build() produces the default tree.
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// These four names are passed as the parameter argument of FilterDef.Create in Build;
        /// SystemType below is kept apart from Classification.
        /// </summary>
        public const string Classification = "System Classification";
        public const string SystemName     = "System Name";
        public const string Abbreviation   = "System Abbreviation";
        public const string Comments       = "Comments";

        /// <summary>
        /// Built-in value for the "System Type" element parameter. Distinct from
        /// Classification.
        /// </summary>
        public const string SystemType = "System Type";

        /// <summary>
        /// FilterDef.Create assigns this as the LinePattern of every new filter.
        /// </summary>
        public const string NoPattern   = "(none)";
        public const string SolidPattern = "Solid";

        /// <summary>
        /// Keywords that mark a system as opening directly to the outside air.
        /// Comma separated.
        /// </summary>
        public const string OpenAir =
            "Free Air, Transfer, Plenum, Door Grille";

        // ------------------------------------------------------------------
        private static FilterTemplate Tpl(string name, string[] cats, params FilterDef[] filters)
        {
            return new FilterTemplate
            {
                Name = name,
                Categories = new List<string>(cats),
                Filters = new ObservableCollection<FilterDef>(filters)
            };
        }

        /// <summary>
        /// Returns a new array and leaves cats unchanged; duplicates are not removed. For example,
        /// PipeCategories (7 entries) plus "OST_Sprinklers" gives an 8-entry array.
        /// </summary>
        private static string[] With(string[] cats, params string[] extra)
        {
            var l = new List<string>(cats);
            l.AddRange(extra);
            return l.ToArray();
        }

        /// <summary>
        /// Each call returns a new, independent Config, so callers can change the result freely.
        /// </summary>
        public static Config Build()
        {
            var cfg = new Config
            {
                Prefix = "",
                Templates = new ObservableCollection<FilterTemplate>()
            };

            // The first rule's Value holds two terms separated by a semicolon, and the other
            // templates do the same where one rule covers several names. Each rule passes its R, G
            // and B bytes straight to FilterDef.Create.
            cfg.Templates.Add(Tpl("HVAC Duct", DuctCategories,
                FilterDef.Create("HVAC Duct - Fresh Air", SystemName, "contains", "Fresh Air;Outside Air", 0x00, 0xb0, 0xf0),
                FilterDef.Create("HVAC Duct - Smoke Exhaust", SystemName, "contains", "Smoke", 0xc0, 0x00, 0x00),
                FilterDef.Create("HVAC Duct - Supply Air", Classification, "contains", "Supply Air", 0x00, 0x70, 0xc0),
                FilterDef.Create("HVAC Duct - Return Air", Classification, "contains", "Return Air", 0xff, 0x99, 0x00),
                FilterDef.Create("HVAC Duct - Exhaust Air", Classification, "contains", "Exhaust Air", 0x00, 0xb0, 0x50)));

            cfg.Templates.Add(Tpl("HVAC Pipe", PipeCategories,
                FilterDef.Create("HVAC Pipe - Chilled Water Supply", SystemName, "contains", "Chilled Water Supply", 0x00, 0x70, 0xc0),
                FilterDef.Create("HVAC Pipe - Chilled Water Return", SystemName, "contains", "Chilled Water Return", 0x00, 0xb0, 0xf0),
                FilterDef.Create("HVAC Pipe - Condensate Drain", SystemName, "contains", "Condensate", 0x92, 0xd0, 0x50),
                FilterDef.Create("HVAC Pipe - Refrigerant", SystemName, "contains", "Refrigerant", 0x70, 0x30, 0xa0),
                FilterDef.Create("HVAC Pipe - Hydronic Supply", Classification, "contains", "Hydronic Supply", 0xff, 0x00, 0x00),
                FilterDef.Create("HVAC Pipe - Hydronic Return", Classification, "contains", "Hydronic Return", 0xff, 0x99, 0x00)));

            // Fire Fighting, Drainage and Water Supply extend the pipe category list through With,
            // so PipeCategories itself stays at seven entries.
            cfg.Templates.Add(Tpl("Fire Fighting",
                With(PipeCategories, "OST_Sprinklers"),
                FilterDef.Create("FF - Wet", Classification, "contains", "Fire Protection Wet", 0xff, 0x00, 0x00),
                FilterDef.Create("FF - Dry", Classification, "contains", "Fire Protection Dry", 0xff, 0x66, 0x00),
                FilterDef.Create("FF - Pre-Action", Classification, "contains", "Fire Protection Pre-Action", 0xc0, 0x00, 0x60),
                FilterDef.Create("FF - Other", Classification, "contains", "Fire Protection Other", 0x80, 0x00, 0x00)));

            cfg.Templates.Add(Tpl("Drainage",
                With(PipeCategories, "OST_PlumbingFixtures"),
                FilterDef.Create("DR - Rain Water", SystemName, "contains", "Rain;Storm", 0x00, 0xb0, 0xf0),
                FilterDef.Create("DR - Soil", SystemName, "contains", "Soil", 0x80, 0x40, 0x00),
                FilterDef.Create("DR - Waste", SystemName, "contains", "Waste", 0xbf, 0x8f, 0x00),
                FilterDef.Create("DR - Sanitary", Classification, "contains", "Sanitary", 0x99, 0x66, 0x33),
                FilterDef.Create("DR - Vent", Classification, "contains", "Vent", 0x70, 0xad, 0x47)));

            cfg.Templates.Add(Tpl("Water Supply",
                With(PipeCategories, "OST_PlumbingFixtures"),
                FilterDef.Create("WS - Hot Water Return", SystemName, "contains", "Hot Water Return;Recirculation", 0xff, 0x99, 0x00),
                FilterDef.Create("WS - Domestic Cold Water", Classification, "contains", "Domestic Cold Water", 0x00, 0x70, 0xc0),
                FilterDef.Create("WS - Domestic Hot Water", Classification, "contains", "Domestic Hot Water", 0xff, 0x00, 0x00)));

            // Each remaining section comes from its own factory rather than from values set here.
            cfg.ViewTemplates = ViewTemplateSettings.Default();
            cfg.Sheets = SheetSettings.Default();
            cfg.Browser = BrowserSettings.Default();
            // The comma-separated OpenAir string is stored as it is, without being split.
            cfg.OpenAirKeywords = OpenAir;
            cfg.Tools = ToolsSettings.Default();

            // This is called only after the templates and every settings section have been
            // assigned.
            cfg.SyncWorksetRules();

            return cfg;
        }

        /// <summary>
        /// The first five entries are the same texts as Classification, SystemName, SystemType,
        /// Abbreviation and Comments, written out as literals.
        /// </summary>
        public static readonly string[] Parameters = new[]
        {
            "System Classification", "System Name", "System Type", "System Abbreviation", "Comments",
            "Size", "Pipe Diameter", "Pipe Flow", "Pipe Velocity", "Pipe Slope",
            "Duct Width", "Duct Height", "Duct Diameter", "Duct Flow", "Duct Velocity"
        };

        /// <summary>
        /// The last five entries are exactly the NumericOperators list.
        /// </summary>
        public static readonly string[] Operators = new[]
        {
            "contains", "equals", "begins with", "ends with", "does not contain", "does not equal",
            "greater than", "greater or equal", "less than", "less or equal", "between"
        };

        public static readonly string[] NumericOperators = new[]
        {
            "greater than", "greater or equal", "less than", "less or equal", "between"
        };

        /// <summary>
        /// OST_MechanicalEquipment appears in both this list and PipeCategories.
        /// </summary>
        public static readonly string[] DuctCategories = new[]
        {
            "OST_DuctCurves", "OST_DuctFitting", "OST_DuctAccessory", "OST_DuctTerminal",
            "OST_FlexDuctCurves", "OST_DuctInsulations", "OST_DuctLinings",
            "OST_PlaceHolderDucts", "OST_MechanicalEquipment"
        };

        public static readonly string[] PipeCategories = new[]
        {
            "OST_PipeCurves", "OST_PipeFitting", "OST_PipeAccessory", "OST_FlexPipeCurves",
            "OST_PipeInsulations", "OST_PlaceHolderPipes", "OST_MechanicalEquipment"
        };

        /// <summary>
        /// Holds the duct and pipe lists with OST_MechanicalEquipment listed once, plus
        /// OST_Sprinklers, OST_PlumbingFixtures and OST_PlumbingEquipment, for 18 ids in all;
        /// OST_PlumbingEquipment is in no template built above.
        /// </summary>
        public static readonly string[] AllCategories = new[]
        {
            "OST_DuctCurves", "OST_DuctFitting", "OST_DuctAccessory", "OST_DuctTerminal",
            "OST_FlexDuctCurves", "OST_DuctInsulations", "OST_DuctLinings",
            "OST_PlaceHolderDucts", "OST_PipeCurves", "OST_PipeFitting", "OST_PipeAccessory",
            "OST_FlexPipeCurves", "OST_PipeInsulations", "OST_PlaceHolderPipes",
            "OST_Sprinklers", "OST_PlumbingFixtures", "OST_PlumbingEquipment", "OST_MechanicalEquipment"
        };
    }
}
