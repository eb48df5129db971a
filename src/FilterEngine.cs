using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MEPFilterManager
{
    /// <summary>
    /// Builds, applies, removes and previews the view filters described by a FilterTemplate. Every
    /// public entry point returns its report as log lines.
    /// </summary>
    public static class FilterEngine
    {
        /// <summary>A tolerance comfortably smaller than any size anyone works with.</summary>
        private const double InternalTolerance = 0.000000001;

        /// <summary>Where the last run's report is written. Next to the template file.</summary>
        public static string LogPath
        {
            // The file sits in the same folder as the config file.
            get { return Path.Combine(Path.GetDirectoryName(ConfigStore.FilePath), "last-run.log"); }
        }
        /// <param name="tpl">The template to apply.</param>
        /// <param name="prefix">Prefix prepended to every filter's name.</param>
        /// <param name="views">The views to apply to (view templates included).</param>
        /// <param name="mode">What to do with the filters.</param>
        /// <param name="useViewTemplate">When a view is controlled by a view template, whether to apply to the template instead of skipping it.</param>
        /// <param name="reorder">Whether to move the template's filters to the top of each view's filter list, in the order they appear on the Filters tab. Only done for Apply.</param>
        /// <returns>Lines of the run report. The same lines are written to LogPath.</returns>
        public static List<string> Run(Document doc, FilterTemplate tpl, string prefix,
            IList<View> views, RunMode mode, bool useViewTemplate, bool reorder)
        {
            var log = new List<string>();
            var rows = UniqueRows(tpl, prefix, log);
            // Even an empty run writes the log file, so LogPath always reflects the most recent
            // run.
            if (rows.Count == 0)
            {
                log.Add("Nothing to do: the template has no enabled filters.");
                WriteLogFile(tpl.Name, mode, log);
                return log;
            }
            // Remove only needs the filter names, so it may run without categories.
            if (mode != RunMode.Remove && (tpl.Categories == null || tpl.Categories.Count == 0))
            {
                // A filter with no categories is rejected by Revit ("cannot contain no element
                // categories"), so without this check the run would fail halfway.
                log.Add("ERROR: no category is ticked for this template. Tick the categories the filters apply to, then run again. Nothing was changed.");
                WriteLogFile(tpl.Name, mode, log);
                return log;
            }
            // Only Apply writes overrides, so only Apply reports out-of-range graphics.
            if (mode == RunMode.Apply) NoteGraphicsRanges(rows, log);
            using (var tx = new Transaction(doc, "MEP Filter Manager - " + tpl.Name))
            {
                try
                {
                    var quiet = RevitCommon.Start(tx);
                    var ctx = new RunContext(doc);

                    // Names are matched ignoring case, so 'CW' and 'cw' resolve to one filter. If
                    // the project holds both, the one enumerated last wins.
                    var existing = new Dictionary<string, ParameterFilterElement>(StringComparer.OrdinalIgnoreCase);
                    foreach (ParameterFilterElement p in new FilteredElementCollector(doc)
                        .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>())
                    {
                        existing[p.Name] = p;
                    }

                    // Ensure all parameter filters exist and keep their overrides up to date.
                    var made = new List<KeyValuePair<FilterDef, ParameterFilterElement>>();
                    // Views actually written to, in order - the read-back below and the count in
                    // "Applied N filter(s)" must cover exactly these.
                    var applied = new List<View>();
                    int created = 0, updated = 0;
                    foreach (var r in rows)
                    {
                        // Built exactly as in UniqueRows, so the name used here matches the one
                        // that was deduplicated.
                        var fname = prefix + r.Name.Trim();
                        ParameterFilterElement pfe = null;
                        existing.TryGetValue(fname, out pfe);

                        if (mode != RunMode.Remove)
                        {
                            // A filter owned by another user is not updated. It still goes into
                            // 'made' below, so it is still added to and overridden on the views.
                            if (pfe != null && RevitCommon.OwnedByOther(doc, pfe.Id))
                            {
                                log.Add("SKIPPED '" + fname + "': owned by another user - the filter was not updated (it is still applied to the views as it is).");
                            }
                            else
                            {
                                try
                                {
                                    bool wasNew = pfe == null;
                                    pfe = Ensure(ctx, pfe, fname, tpl, r, log);
                                    // A skipped row stays out of 'made', so it is not applied to
                                    // any view this run.
                                    if (pfe == null) continue;
                                    existing[fname] = pfe;
                                    if (wasNew) created++; else updated++;
                                }
                                catch (Exception ex)
                                {
                                    log.Add("FAILED  " + fname + ": " + ex.Message);
                                    continue;
                                }
                            }
                        }
                        // In Remove mode pfe is just the existing filter, if any. Filters that do
                        // not exist in the project are silently not removed.
                        if (pfe != null) made.Add(new KeyValuePair<FilterDef, ParameterFilterElement>(r, pfe));
                    }
                    // Inserted at the top so the totals come before the per-row lines.
                    if (mode != RunMode.Remove) log.Insert(0, "Filters created: " + created + ", updated: " + updated + ".");
                    else if (made.Count == 0) log.Add("NOTE    none of this template's filters exist in the project"
                        + (string.IsNullOrEmpty(prefix) ? "" : " with the name prefix '" + prefix + "'")
                        + " - nothing to remove. If the filters were created with another prefix, set that prefix and try again.");

                    // CreateOnly stops once the filter elements exist; no view is touched.
                    if (mode != RunMode.CreateOnly)
                    {
                        // The solid fill pattern and the line patterns, resolved once per run.
                        var solid = FindSolidFill(doc);
                        // Line patterns are looked up by name, ignoring case. For duplicate names,
                        // the last one enumerated wins.
                        var patterns = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                        foreach (Element pat in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)))
                        {
                            patterns[pat.Name] = pat.Id;
                        }
                        var missingPatterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // The template's filters in table order, for the reorder below.
                        var filterIds = made.Select(p => p.Value.Id).Distinct().ToList();

                        foreach (var v in ResolveTargets(doc, views, useViewTemplate, log))
                        {
                            if (RevitCommon.OwnedByOther(doc, v.Id))
                            {
                                log.Add("SKIPPED '" + v.Name + "': owned by another user.");
                                continue;
                            }
                            int changed = 0;
                            // A view counts as written as soon as it is reached, even if every
                            // filter on it then fails.
                            applied.Add(v);

                            // The filters on the view, kept in step with the changes below.
                            var viewFilters = new HashSet<ElementId>(v.GetFilters());
                            foreach (var pair in made)
                            {
                                var id = pair.Value.Id;
                                try
                                {
                                    if (mode == RunMode.Remove)
                                    {
                                        if (viewFilters.Remove(id)) { v.RemoveFilter(id); changed++; }
                                        continue;
                                    }
                                    // Add only the filters not present, and always set the
                                    // overrides afterwards.
                                    if (!viewFilters.Contains(id)) { v.AddFilter(id); viewFilters.Add(id); }
                                    // Overrides and visibility are set on every Apply, even for
                                    // filters already on the view, so table edits reach views that
                                    // already carry the filter.
                                    v.SetFilterOverrides(id, BuildOverrides(pair.Key, solid, patterns, missingPatterns));
                                    v.SetFilterVisibility(id, pair.Key.Visible);
                                    changed++;
                                }
                                catch (Exception ex)
                                {
                                    log.Add("FAILED  " + pair.Value.Name + " on '" + v.Name + "': " + ex.Message);
                                }
                            }
                            log.Add(((mode == RunMode.Remove) ? "Removed " : "Applied ") + changed + " filter(s) "
                                + ((mode == RunMode.Remove) ? "from" : "to")
                                + (v.IsTemplate ? " view template '" : " view '") + v.Name + "'.");

                            // Put the template's filters on top of the list, in the order the user
                            // gave them. Only for Apply, and only when the option is on.
                            // In a SubTransaction, committed separately: a failure here is a note,
                            // not a wrecked run.
                            if (mode == RunMode.Apply && reorder) ReorderSafely(doc, v, filterIds, log);
                        }
                        if (missingPatterns.Count > 0)
                            log.Add("NOTE    line pattern(s) not found in this project, left unchanged: "
                                + string.Join(", ", missingPatterns) + ".");
                    }

                    // Flushed before commit so the notes sit above the CHECK lines. They are
                    // discarded with the rest of the log if the commit fails.
                    ctx.Flush(log);
                    string problem;
                    // On failure the whole transaction is gone, including the reorder
                    // sub-transactions committed inside it.
                    if (!RevitCommon.Commit(tx, quiet, out problem))
                    {
                        // A failed transaction has rolled the whole run back, so the counters in
                        // this log (created, updated, applied) describe edits that no longer exist
                        // and would read as if the model had changed. State the outcome once.
                        log.Clear();
                        log.Add("ERROR, nothing was changed: " + problem);
                    }
                    else
                    {
                        // Read back what actually happened, for the views this run wrote to.
                        foreach (var v in applied)
                        {
                            ICollection<ElementId> now = v.GetFilters();
                            int found = 0;
                            foreach (var p in made) if (now.Contains(p.Value.Id)) found++;
                            log.Add("CHECK   '" + v.Name + "' now has " + found + " of "
                                + made.Count + " template filter(s), " + now.Count + " filter(s) in total.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Commit may already have ended the transaction, so it is rolled back only if
                    // it is still open.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    log.Add("ERROR, nothing was changed: " + ex.Message);
                }
            }
            WriteLogFile(tpl.Name, mode, log);
            return log;
        }

        /// <summary>The enabled rows of a template with their final filter names, duplicates
        /// dropped. Two rows with the same name produce the same filter name, and a view holds
        /// each filter only once. The first occurrence wins; later duplicates are noted.</summary>
        private static List<FilterDef> UniqueRows(FilterTemplate tpl, string prefix, List<string> log)
        {
            var rows = new List<FilterDef>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Disabled rows and rows with a blank name are dropped without a log line.
            foreach (var r in tpl.Filters.Where(f => f.Enabled && !string.IsNullOrWhiteSpace(f.Name)))
            {
                var fname = prefix + r.Name.Trim();
                // Names are compared ignoring case and after the prefix is added, so 'Supply' and
                // 'supply ' collide.
                if (seen.Add(fname)) rows.Add(r);
                else log.Add("SKIPPED " + fname + ": the template has more than one filter with this name - only the first row is used.");
            }
            return rows;
        }

        /// <summary>Runs the reorder in a SubTransaction and commits it on its own, so a failure
        /// costs only the ordering (noted in the log) and not the filter work done above.</summary>
        private static void ReorderSafely(Document doc, View view, List<ElementId> wanted, List<string> log)
        {
            using (var st = new SubTransaction(doc))
            {
                try
                {
                    // Nothing is attempted when the sub-transaction did not start.
                    if (st.Start() != TransactionStatus.Started)
                    {
                        log.Add("NOTE    '" + view.Name + "': could not reorder the filters (sub-transaction did not start).");
                        return;
                    }
                    // False means the order was already right. The sub-transaction is then rolled
                    // back, and no line is logged.
                    if (Reorder(view, wanted))
                    {
                        if (st.Commit() != TransactionStatus.Committed)
                            log.Add("NOTE    '" + view.Name + "': could not reorder the filters - the order was left as it was.");
                        else
                            log.Add("Moved the template filters to the top of '" + view.Name + "', in table order.");
                    }
                    else
                    {
                        st.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    if (st.GetStatus() == TransactionStatus.Started) st.RollBack();
                    log.Add("NOTE    '" + view.Name + "': could not reorder the filters - the order was left as it was (" + ex.Message + ").");
                }
            }
        }

        /// <summary>Writes the run report next to the config, replacing the previous run's.</summary>
        private static void WriteLogFile(string template, RunMode mode, List<string> log)
        {
            try
            {
                // Overwrites the previous run's file.
                File.WriteAllText(LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + mode.ToString() + "  [" + template + "]\r\n"
                    + string.Join("\r\n", log) + "\r\n");
            }
            catch { /* A run is not lost because the log file could not be written. */ }
        }
        /// <summary>
        /// Creates the filter or updates an existing one to match the row. Returns null when the
        /// row is skipped; the reason is already in the log and any existing filter is unchanged.
        /// </summary>
        private static ParameterFilterElement Ensure(RunContext ctx, ParameterFilterElement pfe,
            string name, FilterTemplate tpl, FilterDef def, List<string> log)
        {
            List<ElementId> cats; ElementFilter filter;
            if (!BuildRule(ctx, name, tpl, def, log, out cats, out filter)) return null;
            // Checked before creating or touching anything, so a rejected rule never alters an
            // existing filter.
            if (!ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(ctx.Doc, new HashSet<ElementId>(cats), filter))
            {
                // Skip, so the existing filter stays as it is.
                log.Add("SKIPPED " + name + ": Revit does not accept this rule for the chosen categories (the parameter is not shared by all of them).");
                return null;
            }
            if (pfe == null)
            {
                // A new filter is created directly in the outer transaction. An exception here is
                // caught by the caller and logged as FAILED.
                return ParameterFilterElement.Create(ctx.Doc, name, cats, filter);
            }
            // The update runs in a SubTransaction so that a failure after ClearRules rolls back to
            // the old filter rather than leaving it without rules.
            using (var st = new SubTransaction(ctx.Doc))
            {
                st.Start();
                try
                {
                    pfe.ClearRules(); // must clear before changing the element's categories
                    pfe.SetCategories(cats);
                    pfe.SetElementFilter(filter);
                    st.Commit();
                }
                catch (Exception ex)
                {
                    st.RollBack();
                    log.Add("SKIPPED " + name + ": could not update the existing filter (" + ex.Message + ") - it was left unchanged.");
                    return null;
                }
            }
            return pfe;
        }
        /// <summary>Builds the categories and the element filter for one template row. Returns
        /// false, with a line in the log, when the row cannot be turned into a filter.</summary>
        private static bool BuildRule(RunContext ctx, string name, FilterTemplate tpl,
            FilterDef def, List<string> log, out List<ElementId> cats, out ElementFilter filter)
        {
            cats = null; filter = null;
            if (!NamingUtils.IsValidName(name))
            {
                log.Add("SKIPPED " + name + ": the name contains characters Revit does not allow.");
                return false;
            }
            // A null parameter or operator becomes "", which then fails the known-name checks
            // below with an 'unknown' message.
            string p = def.Parameter ?? "", op = def.Operator ?? "";
            if (Array.IndexOf(Defaults.Parameters, p) < 0)
            {
                log.Add("SKIPPED " + name + ": unknown parameter '" + p + "'.");
                return false;
            }
            if (Array.IndexOf(Defaults.Operators, op) < 0)
            {
                log.Add("SKIPPED " + name + ": unknown rule '" + op + "'.");
                return false;
            }
            var values = SplitValues(def.Value);
            if (values.Count == 0)
            {
                log.Add("SKIPPED " + name + ": the rule value is empty.");
                return false;
            }
            // Any operator beginning with "does not" is negative, which decides how several values
            // are combined.
            bool negative = op.StartsWith("does not", StringComparison.Ordinal);
            List<ElementFilter> filters;

            // System Type: the saved string is the type's NAME. The rule rebuilt for Revit needs the
            // type's ELEMENT ID, which differs per type and per project, so it has to be looked up here
            // - and looked up in the right system class, because a piping type and a duct type can
            // share a name. Each matching type becomes its own ElementParameterFilter, OR-ed together,
            // and the parameter used is 'System Type' of the class that type belongs to.
            if (p == "System Type")
            {
                if (Array.IndexOf(Defaults.NumericOperators, op) >= 0)
                {
                    log.Add("SKIPPED " + name + ": the rule '" + op + "' only works on number parameters, not on '" + p + "'.");
                    return false;
                }
                if (!ResolveSystemTypes(ctx, tpl, op, values, negative, name, log, out cats, out filters))
                {
                    log.Add("SKIPPED " + name + ": no system type in this project matches '" + def.Value + "' for the template categories.");
                    return false;
                }
                // For a negative operator each part is a not-equals rule, so they are AND-ed. An
                // element passes only if its type is none of the matches. Positive rules are OR-ed
                // instead.
                filter = filters.Count == 1 ? filters[0]
                    : (negative ? (ElementFilter)new LogicalAndFilter(filters) : new LogicalOrFilter(filters));
                return true;
            }

            // GetParameter throws for a name its switch does not list. Callers catch this and log
            // the row as FAILED.
            var paramId = new ElementId(GetParameter(p));

            // Partition the template's categories: keep those that have this parameter, report the
            // rest.
            var dropped = new List<string>();
            cats = CategoriesWith(ctx, tpl, paramId, dropped);
            if (cats.Count == 0)
            {
                log.Add("SKIPPED " + name + ": none of the template categories has the parameter '" + p + "'.");
                return false;
            }
            ctx.NoteLeftOut("'" + p + "'", dropped, name);

            // Number parameters: convert the typed value into Revit's internal units through the
            // current document's format options.
            var spec = GetSpec(p);
            if (spec != null)
            {
                // ValueInternal holds the internal-unit form of each typed value, in the same ';'
                // order. For "10;20" with a stored "a;b", 10 pairs with a and 20 with b. If the
                // counts differ, no pairing is trusted and every value is read from the typed
                // text.
                var internalValues = SplitValues(def.ValueInternal);
                // Positional companion, used only when it lines up with the value list one to one.
                bool companionUsable = internalValues.Count == values.Count;
                var normalised = new List<string>();
                filters = new List<ElementFilter>();
                for (int i = 0; i < values.Count; i++)
                {
                    string text;
                    string candidate = companionUsable ? internalValues[i] : null;
                    var f = NumericFilter(ctx, paramId, spec, op, values[i], candidate, out text);
                    if (f == null)
                    {
                        log.Add("SKIPPED " + name + ": cannot use the rule '" + op + " " + values[i] + "' on the number parameter '" + p + "'.");
                        // One unreadable value rejects the whole row, not just that value.
                        return false;
                    }
                    filters.Add(f);
                    normalised.Add(text);
                }
                // Keep the stored internal form in step with what Revit will hold.
                string vi = string.Join(";", normalised);
                // The config is marked changed only when the stored form actually differs, so an
                // unchanged run does not trigger a save.
                if (!string.Equals(vi, def.ValueInternal ?? "", StringComparison.Ordinal))
                {
                    def.ValueInternal = vi;
                    ConfigStore.MarkDirty();
                }
            }
            else
            {
                // A numeric operator on a text parameter cannot be turned into a rule. Refuse it.
                if (Array.IndexOf(Defaults.NumericOperators, op) >= 0)
                {
                    log.Add("SKIPPED " + name + ": the rule '" + op + "' only works on number parameters, not on '" + p + "'.");
                    return false;
                }

                filters = values.Select(v => (ElementFilter)new ElementParameterFilter(MakeRule(paramId, op, v))).ToList();
            }
            // any-of, or all-of when negative
            filter = filters.Count == 1 ? filters[0]
                : (negative ? (ElementFilter)new LogicalAndFilter(filters) : new LogicalOrFilter(filters));
            return true;
        }

        /// <summary>Splits a stored value list on ';'. Values are trimmed; empty entries dropped.</summary>
        private static List<string> SplitValues(string text)
        {
            // e.g. " a; ;b " gives ["a", "b"]. A value can therefore never contain ';'.
            return (text ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>Which of the template's categories actually have the parameter. The ones that do
        /// not are recorded in 'dropped' so the caller can report them. Shared by the number path and
        /// the 'System Type' path.</summary>
        private static List<ElementId> CategoriesWith(RunContext ctx, FilterTemplate tpl,
            ElementId paramId, List<string> dropped)
        {
            var cats = new List<ElementId>();
            foreach (var c in tpl.Categories)
            {
                BuiltInCategory bic;
                // Categories are stored as BuiltInCategory names. A name that does not parse is
                // skipped without being reported in 'dropped'.
                if (!Enum.TryParse(c, out bic)) continue;
                var id = new ElementId(bic);
                // Non-filterable categories are also skipped silently, so 'dropped' only lists
                // filterable categories that lack the parameter.
                if (!ctx.FilterableCategories.Contains(id)) continue;
                if (ctx.ParamsOf(id).Contains(paramId)) cats.Add(id);
                else dropped.Add(ctx.CategoryName(bic));
            }
            return cats;
        }

        /// <summary>The filters for the 'System Type' parameter - an equality check on the Piping or
        /// Mechanical System Type. The saved value is the system type's NAME, but the rule Revit
        /// needs takes the type's ELEMENT ID, which can only be looked up. So every piping and duct
        /// system type in the project has its name compared to each stored value, and each match
        /// becomes its own ElementParameterFilter.
        ///
        /// One rule per match, rather than one rule with several values in it, because each system
        /// class has its own 'System Type' parameter - and a FilterRule only carries one.</summary>
        private static bool ResolveSystemTypes(RunContext ctx, FilterTemplate tpl, string op,
            List<string> values, bool negative, string name, List<string> log,
            out List<ElementId> cats, out List<ElementFilter> parts)
        {
            cats = null; parts = null;

            // The two system classes. 'System Type' is not a parameter of one class - each class has
            // its own BuiltInParameter for it. Which one a given system type name belongs to is not
            // stored anywhere, so try them all.
            var classes = new[]
            {
                new { SystemType = typeof(PipingSystemType), Param = BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM },
                new { SystemType = typeof(MechanicalSystemType), Param = BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM },
            };

            // Build per candidate class: its matching type ids, and the categories that have its
            // 'System Type' parameter.
            var candCats = new List<List<ElementId>>();
            var candPart = new List<List<ElementFilter>>();
            var candNames = new List<List<string>>();
            var candWho = new List<string>();
            foreach (var candidate in classes)
            {
                var allTypes = new FilteredElementCollector(ctx.Doc).OfClass(candidate.SystemType).ToList();
                // Matching is case-insensitive (see NameMatches). For a negative operator, this
                // still selects the types whose names match the positive form; the negation
                // happens in the rules built below.
                var matching = allTypes
                    .Where(t => values.Any(v => NameMatches(t.Name, op, v)))
                    .Select(t => t.Id).ToList();
                if (matching.Count == 0) continue;

                var sysParam = new ElementId(candidate.Param);

                var dropped = new List<string>();
                var these = CategoriesWith(ctx, tpl, sysParam, dropped);
                // A class whose parameter no ticked category has is dropped entirely, even though
                // its types matched.
                if (these.Count == 0) continue; // this system class cannot host the filter; try the next

                candNames.Add(dropped);
                candCats.Add(these);
                var perValue = new List<ElementFilter>();
                foreach (var id in matching)
                {
                    // One rule per matching type id, because an id-valued rule compares against a
                    // single id.
                    FilterRule r = negative
                        ? ParameterFilterRuleFactory.CreateNotEqualsRule(sysParam, id)
                        : ParameterFilterRuleFactory.CreateEqualsRule(sysParam, id);
                    perValue.Add(new ElementParameterFilter(r));
                }
                candPart.Add(perValue);
                candWho.Add(candidate.SystemType == typeof(PipingSystemType) ? "piping" : "duct");
            }
            // No class both matched a type name and had a category able to host its parameter. The
            // caller logs the skip.
            if (candCats.Count == 0) return false;

            // One candidate: the common case. Its categories are the only ones the filter can use.
            if (candCats.Count == 1)
            {
                cats = candCats[0];
                parts = candPart[0];
                ctx.NoteLeftOut("The " + candWho[0] + " 'System Type'", candNames[0], name);
                return true;
            }

            // BOTH classes matched. Use only the categories both candidates can host.
            var common = candCats[0].Where(c => candCats[1].Contains(c)).ToList();
            if (common.Count > 0)
            {
                cats = common;
                parts = candPart[0].Concat(candPart[1]).ToList();
                // Every ticked category outside the common set is listed, including ones that are
                // not filterable or lack either parameter.
                var left = tpl.Categories
                    .Where(c =>
                    {
                        BuiltInCategory bic;
                        return Enum.TryParse(c, out bic) && !common.Contains(new ElementId(bic));
                    })
                    .Select(c => ctx.CategoryName((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), c)))
                    .ToList();
                if (left.Count > 0)
                {
                    log.Add("NOTE    " + name + ": both piping and duct system types match; only categories with both parameters are used - left out: " + string.Join(", ", left) + ".");
                }
                return true;
            }

            // No category holds both - no single filter can cover everything both classes match.
            // Keep the larger class's part rather than nothing, and say what was left out.
            int pick = candCats[0].Count >= candCats[1].Count ? 0 : 1;
            cats = candCats[pick];
            parts = candPart[pick];
            log.Add("NOTE    " + name + ": both piping and duct system types match '" + string.Join(";", values)
                + "', but no template category has both parameters - the " + candWho[1 - pick] + " system types were left out.");
            ctx.NoteLeftOut("The " + candWho[pick] + " 'System Type'", candNames[pick], name);
            return true;
        }

        /// <summary>Whether a type name satisfies one rule value under a text operator. Name
        /// comparison here is case-insensitive.</summary>
        private static bool NameMatches(string name, string op, string value)
        {
            switch (op)
            {
                case "equals":
                case "does not equal":   return string.Equals(name, value, StringComparison.OrdinalIgnoreCase);
                case "begins with": return name.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                case "ends with": return name.EndsWith(value, StringComparison.OrdinalIgnoreCase);
                // The default branch serves both 'contains' and 'does not contain'.
                default: return name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>The unit specification of a number parameter, or null for text parameters.</summary>
        internal static ForgeTypeId GetSpec(string name)
        {
            switch (name)
            {
                case "Pipe Diameter":    return SpecTypeId.PipeSize;
                case "Pipe Flow":        return SpecTypeId.Flow;
                case "Pipe Velocity":    return SpecTypeId.PipingVelocity;
                case "Pipe Slope":       return SpecTypeId.PipingSlope;
                case "Duct Diameter":
                case "Duct Width":
                case "Duct Height":      return SpecTypeId.DuctSize;
                case "Duct Flow":        return SpecTypeId.AirFlow;
                case "Duct Velocity":    return SpecTypeId.HvacVelocity;
                default:                 return null;
            }
        }

        /// <summary>A culture-invariant representation of an internal (dimensionless) value,
        /// round-trippable.</summary>
        internal static string InternalText(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the rule for one number value. 'internalText' returns the value in internal units
        /// as it was actually used, so the caller can store it back. Returns null when the value
        /// cannot be read or the operator is not a number operator.
        /// </summary>
        private static ElementFilter NumericFilter(RunContext ctx, ElementId paramId, ForgeTypeId spec,
            string op, string text, string internalCandidate, out string internalText)
        {
            internalText = null;

            // A 'between' value is 'low..high', e.g. "0.5..1.5". The two rules in one
            // ElementParameterFilter must both pass, so the range includes low and excludes high.
            if (op == "between")
            {
                // 'low..high' as displayed. Each end is resolved independently.
                var parts = text.Split(new[] { ".." }, StringSplitOptions.None);
                var ip = (internalCandidate ?? "").Split(new[] { ".." }, StringSplitOptions.None);
                // No '..' or more than one of them rejects the value, and with it the whole row.
                if (parts.Length != 2) return null;
                double lo, hi;
                // Each end uses its stored internal half only when the stored companion also
                // splits into exactly two parts. Otherwise both ends are read from the typed text
                // alone.
                if (!ResolveNumber(ctx, spec, parts[0], ip.Length == 2 ? ip[0] : null, out lo)
                    || !ResolveNumber(ctx, spec, parts[1], ip.Length == 2 ? ip[1] : null, out hi)) return null;
                internalText = InternalText(lo) + ".." + InternalText(hi);
                return new ElementParameterFilter(new List<FilterRule>
                {
                    ParameterFilterRuleFactory.CreateGreaterOrEqualRule(paramId, lo, InternalTolerance),
                    ParameterFilterRuleFactory.CreateLessRule(paramId, hi, InternalTolerance)
                });
            }

            double v;
            if (!ResolveNumber(ctx, spec, text, internalCandidate, out v)) return null;
            internalText = InternalText(v);

            // Equality tolerance relative to the magnitude, with an absolute floor.
            double tol = Math.Max(InternalTolerance, Math.Abs(v) * 0.0001);
            switch (op)
            {
                case "equals":
                    return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(paramId, v, tol));
                case "does not equal":
                    return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(paramId, v, tol));
                case "greater than":
                    return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterRule(paramId, v, InternalTolerance));
                case "greater or equal":
                    return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(paramId, v, InternalTolerance));
                case "less than":
                    return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(paramId, v, InternalTolerance));
                case "less or equal":
                    return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(paramId, v, InternalTolerance));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns one typed number into Revit's internal units. Returns false only when the typed
        /// text fails to parse and there is no usable stored internal value.
        /// </summary>
        private static bool ResolveNumber(RunContext ctx, ForgeTypeId spec, string displayText, string internalText, out double value)
        {
            value = 0.0;
            double iv = 0.0;
            bool haveInternal = !string.IsNullOrWhiteSpace(internalText)
                && double.TryParse(internalText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out iv)
                && !double.IsNaN(iv) && !double.IsInfinity(iv);
            // iv is reset so a NaN or infinite parse result cannot leak out through 'value'.
            if (!haveInternal) iv = 0;

            double fromDisplay;
            bool ok = UnitFormatUtils.TryParse(ctx.Units, spec, (displayText ?? "").Trim(), out fromDisplay);

            // The stored internal value wins when the typed text no longer parses, or when it
            // parses to the same number within a relative 1e-6. That way a value saved earlier is
            // not shifted by display rounding. If the text parses to a clearly different number,
            // the user has edited it, so the typed value is used and reported.
            if (haveInternal)
            {
                // Relative agreement with an absolute floor. For iv = 2.0 the allowed gap is 2e-6;
                // for iv = 0 it falls back to InternalTolerance.
                if (!ok || Math.Abs(fromDisplay - iv) <= Math.Max(InternalTolerance, Math.Abs(iv) * 1e-6))
                {
                    value = iv;
                    return true;
                }
            }

            if (!ok) return false;
            value = fromDisplay;
            // A unit note is recorded only on this path, when the number came from the typed text
            // rather than from the stored internal form.
            ctx.UnitNotes.Add("'" + displayText.Trim() + "' as " + UnitLabel(ctx, spec, fromDisplay));
            return true;
        }

        /// <summary>The unit label used to interpret a typed number, e.g. "0.005 m". The unit
        /// symbol is taken from the document's format options rather than from a fixed table.</summary>
        private static string UnitLabel(RunContext ctx, ForgeTypeId spec, double internalValue)
        {
            try
            {
                FormatOptions fo = ctx.Units.GetFormatOptions(spec);
                ForgeTypeId unit = fo.GetUnitTypeId();
                double inUnit = UnitUtils.ConvertFromInternalUnits(internalValue, unit);
                string label;
                ForgeTypeId symbol = fo.GetSymbolTypeId();
                if (symbol != null && !symbol.Empty())
                    label = LabelUtils.GetLabelForSymbol(symbol);
                else
                    label = LabelUtils.GetLabelForUnit(unit);
                return inUnit.ToString("0.####", CultureInfo.CurrentCulture) + " " + label;
            }
            catch
            {
                return UnitFormatUtils.Format(ctx.Units, spec, internalValue, false);
            }
        }

        internal static BuiltInParameter GetParameter(string name)
        {
            switch (name)
            {
                case "Size":            return BuiltInParameter.RBS_CALCULATED_SIZE;
                case "Pipe Diameter":   return BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
                case "Pipe Flow":       return BuiltInParameter.RBS_PIPE_FLOW_PARAM;
                case "Pipe Velocity":   return BuiltInParameter.RBS_PIPE_VELOCITY_PARAM;
                case "Pipe Slope":      return BuiltInParameter.RBS_PIPE_SLOPE;
                case "Duct Width":      return BuiltInParameter.RBS_CURVE_WIDTH_PARAM;
                case "Duct Height":     return BuiltInParameter.RBS_CURVE_HEIGHT_PARAM;
                case "Duct Diameter":   return BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
                case "Duct Flow":       return BuiltInParameter.RBS_DUCT_FLOW_PARAM;
                case "Duct Velocity":   return BuiltInParameter.RBS_VELOCITY;
                case "System Name":     return BuiltInParameter.RBS_SYSTEM_NAME_PARAM;
                case "System Abbreviation": return BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM;
                case "Comments":        return BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS;
                case "System Classification": return BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM;
                default: throw new ArgumentException("Unknown parameter '" + name + "'.");
            }
        }

        private static FilterRule MakeRule(ElementId paramId, string op, string value)
        {
            switch (op)
            {
                case "contains":         return ParameterFilterRuleFactory.CreateContainsRule(paramId, value);
                case "equals":           return ParameterFilterRuleFactory.CreateEqualsRule(paramId, value);
                case "begins with":        return ParameterFilterRuleFactory.CreateBeginsWithRule(paramId, value);
                case "ends with":          return ParameterFilterRuleFactory.CreateEndsWithRule(paramId, value);
                case "does not contain":   return ParameterFilterRuleFactory.CreateNotContainsRule(paramId, value);
                case "does not equal":     return ParameterFilterRuleFactory.CreateNotEqualsRule(paramId, value);
                default: throw new ArgumentException("Unknown rule '" + op + "'.");
            }
        }

        /// <summary>Line weight and transparency have ranges - 1 to 16 and 0 to 100. A value outside
        /// the range is ignored (line weight) or clamped (transparency) when the overrides are
        /// built, so the rows concerned are noted once per run.</summary>
        private static void NoteGraphicsRanges(List<FilterDef> rows, List<string> log)
        {
            // Rows at 0 are not listed, since 0 means "leave as is". Everything outside 0 to 16 is
            // listed.
            var weight = rows.Where(f => f.LineWeight < 0 || f.LineWeight > 16).Select(f => f.Name.Trim()).ToList();
            var transp = rows.Where(f => f.Transparency < 0 || f.Transparency > 100).Select(f => f.Name.Trim()).ToList();
            if (weight.Count > 0) log.Add("NOTE    line weight must be 1 to 16 (0 leaves it as it is) - not set for: " + string.Join(", ", weight) + ".");
            if (transp.Count > 0) log.Add("NOTE    transparency must be 0 to 100 - " + string.Join(", ", transp) + ": values above 100 are used as 100, values below 0 as 0.");
        }

        private static OverrideGraphicSettings BuildOverrides(FilterDef def, ElementId solid,
            Dictionary<string, ElementId> patterns, HashSet<string> missingPatterns)
        {
            var ogs = new OverrideGraphicSettings();
            var color = new Color(def.R, def.G, def.B);
            if (def.ColorLines)
            {
                ogs.SetProjectionLineColor(color);
                ogs.SetCutLineColor(color);
            }
            // Without a solid fill pattern in the project, the fill is silently not overridden.
            if (def.SolidFill && solid != ElementId.InvalidElementId)
            {
                ogs.SetSurfaceForegroundPatternId(solid);
                ogs.SetSurfaceForegroundPatternColor(color);
                ogs.SetCutForegroundPatternId(solid);
                ogs.SetCutForegroundPatternColor(color);
            }
            // Values outside the ranges Revit accepts are left out (line weight) or clamped
            // (transparency).
            if (def.LineWeight >= 1 && def.LineWeight <= 16) ogs.SetProjectionLineWeight(def.LineWeight);
            // Zero and negative values skip the call, so transparency is left unset. Values above
            // 100 are clamped to 100.
            if (def.Transparency > 0) ogs.SetSurfaceTransparency(Math.Min(def.Transparency, 100));

            if (!string.IsNullOrWhiteSpace(def.LinePattern) && def.LinePattern != "(none)")
            {
                // "Solid" maps to the built-in solid line pattern id, not to a named
                // LinePatternElement.
                if (def.LinePattern == "Solid")
                {
                    ogs.SetProjectionLinePatternId(LinePatternElement.GetSolidPatternId());
                }
                else
                {
                    ElementId pat;
                    if (patterns.TryGetValue(def.LinePattern, out pat)) ogs.SetProjectionLinePatternId(pat);
                    else missingPatterns.Add(def.LinePattern);
                }
            }
            // Always set, so an unticked Halftone clears it on the view.
            ogs.SetHalftone(def.Halftone);
            return ogs;
        }

        /// <summary>Rebuilds a view's filter list so the template's filters come first, in the
        /// given order. Filters the user keeps on the view itself are re-added after them,
        /// together with their overrides and enabled state.</summary>
        private static bool Reorder(View view, List<ElementId> wanted)
        {
            // Each id in 'wanted' and 'current' must be unique, since both lists are used as sets
            // when building the new order.
            var current = view.GetOrderedFilters().ToList();
            var present = wanted.Where(id => current.Contains(id)).ToList();
            var newOrder = new List<ElementId>();
            newOrder.AddRange(present);
            newOrder.AddRange(current.Where(id => !present.Contains(id))); // the rest, in their current order
            // Returning early here avoids removing and re-adding filters that are already in
            // place.
            if (newOrder.SequenceEqual(current)) return false;

            // Overrides, visibility and enabled state are captured before any RemoveFilter,
            // because a removed filter loses its per-view settings.
            var ogs = new Dictionary<ElementId, OverrideGraphicSettings>();
            var visible = new Dictionary<ElementId, bool>();
            var enabled = new Dictionary<ElementId, bool>();
            foreach (var id in current)
            {
                ogs[id] = view.GetFilterOverrides(id);
                visible[id] = view.GetFilterVisibility(id);
                enabled[id] = view.GetIsFilterEnabled(id);
            }
            foreach (var id in current) view.RemoveFilter(id);
            foreach (var id in newOrder)
            {
                view.AddFilter(id);
                view.SetFilterOverrides(id, ogs[id]);
                view.SetFilterVisibility(id, visible[id]);
                view.SetIsFilterEnabled(id, enabled[id]);
            }
            return true;
        }

        /// <summary>Reports which elements each enabled filter would catch, without changing
        /// anything. Counts are for the active view when it can be searched, otherwise for the
        /// whole project.</summary>
        public static List<string> Preview(Document doc, View view, FilterTemplate tpl, string prefix)
        {
            var log = new List<string>();
            var rows = UniqueRows(tpl, prefix, log);
            if (rows.Count == 0)
            {
                log.Add("Nothing to preview: the template has no enabled filters.");
                return log;
            }
            if (tpl.Categories == null || tpl.Categories.Count == 0)
            {
                // A filter without categories cannot be built, so say what to do instead.
                log.Add("ERROR: no category is ticked for this template. Tick the categories the filters apply to, then preview again.");
                return log;
            }
            // View templates and views that cannot be iterated fall back to counting the whole
            // project.
            bool inView = view != null && !view.IsTemplate
                && FilteredElementCollector.IsViewValidForElementIteration(doc, view.Id);
            log.Add(inView
                ? "Elements visible in view '" + view.Name + "':"
                : "Elements in the whole project (the active view cannot be searched):");

            var ctx = new RunContext(doc);
            var rules = new List<KeyValuePair<string, ElementFilter>>();
            var cats = new HashSet<ElementId>();
            foreach (var r in rows)
            {
                var fname = prefix + r.Name.Trim();
                try
                {
                    List<ElementId> c; ElementFilter f;
                    if (BuildRule(ctx, fname, tpl, r, log, out c, out f))
                    {
                        rules.Add(new KeyValuePair<string, ElementFilter>(fname,
                            new LogicalAndFilter(new ElementMulticategoryFilter(c), f)));
                        cats.UnionWith(c);
                    }
                }
                catch (Exception ex)
                {
                    log.Add("FAILED  " + fname + ": " + ex.Message);
                }
            }
            ctx.Flush(log);
            if (rules.Count == 0) return log;

            // Only elements in the union of the rules' categories count toward the "not caught"
            // total.
            var instances = Collect(doc, view, inView)
                .WherePasses(new ElementMulticategoryFilter(cats.ToList())).ToElementIds();

            int covered = 0;
            foreach (var rule in rules)
            {
                try
                {
                    // A FilteredElementCollector built from an id collection throws when that
                    // collection is empty, so an empty set is counted as zero here instead of
                    // being passed in.
                    int n = instances.Count == 0 ? 0 : new FilteredElementCollector(doc, instances).WherePasses(rule.Value).GetElementCount();
                    if (n == 0) log.Add("NOTE    0 elements match '" + rule.Key + "' - check the rule value.");
                    else log.Add(n.ToString().PadLeft(7) + "  " + rule.Key);
                }
                catch (Exception ex)
                {
                    log.Add("FAILED  " + rule.Key + ": " + ex.Message);
                }
            }

            if (instances.Count > 0)
            {
                ElementFilter anyOf = rules.Count == 1 ? rules[0].Value
                    : new LogicalOrFilter(rules.Select(r => r.Value).ToList());
                covered = new FilteredElementCollector(doc, instances).WherePasses(anyOf).GetElementCount();
            }
            // With no instances this reports "0 of 0".
            log.Add((instances.Count - covered) + " of " + instances.Count
                + " element(s) in the template categories are not caught by any filter.");
            return log;
        }

        /// <summary>Non-type elements in the view, or in the whole project when the view cannot be
        /// searched.</summary>
        private static FilteredElementCollector Collect(Document doc, View view, bool inView)
        {
            return (inView ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc))
                .WhereElementIsNotElementType();
        }

        internal static ElementFilter Matcher(Document doc, FilterTemplate tpl, FilterDef def, List<string> log)
        {
            var ctx = new RunContext(doc);
            var f = Matcher(ctx, tpl, def, log);
            ctx.Flush(log);
            return f;
        }
        internal static ElementFilter Matcher(RunContext ctx, FilterTemplate tpl, FilterDef def, List<string> log)
        {
            List<ElementId> cats; ElementFilter filter;
            // Uses the row's name as it stands, without the prefix or trimming; it only appears in
            // log lines.
            if (!BuildRule(ctx, def.Name, tpl, def, log, out cats, out filter)) return null;
            return new LogicalAndFilter(new ElementMulticategoryFilter(cats), filter);
        }

        /// <summary>Ids of elements in the given view (or the whole project when there is no view),
        /// types excluded, that the rule catches.</summary>
        internal static ICollection<ElementId> Caught(Document doc, View view, FilterTemplate tpl, FilterDef def, List<string> log)
        {
            var ctx = new RunContext(doc);
            var r = Caught(ctx, view, tpl, def, log);
            ctx.Flush(log);
            return r;
        }
        internal static ICollection<ElementId> Caught(RunContext ctx, View view, FilterTemplate tpl,
            FilterDef def, List<string> log)
        {
            List<ElementId> cats; ElementFilter filter;
            // Null, not an empty collection, when the rule cannot be built.
            if (!BuildRule(ctx, def.Name, tpl, def, log, out cats, out filter)) return null;
            return ((view != null ? new FilteredElementCollector(ctx.Doc, view.Id) : new FilteredElementCollector(ctx.Doc))
                .WherePasses(new ElementMulticategoryFilter(cats)))
                .WhereElementIsNotElementType()
                .WherePasses(filter).ToElementIds();
        }

        internal static ElementId FindSolidFill(Document doc)
        {
            var fp = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(p => p.GetFillPattern().IsSolidFill);
            return fp != null ? fp.Id : ElementId.InvalidElementId;
        }

        /// <summary>The views to write to. A view whose filters are controlled by a view template
        /// is either skipped or swapped for that template; views that cannot hold filters are
        /// skipped, and each view is used once.</summary>
        private static List<View> ResolveTargets(Document doc, IList<View> views, bool useViewTemplate, List<string> log)
        {
            var targets = new List<View>();
            var seen = new HashSet<ElementId>();
            var filtersParam = new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS);
            foreach (var view in views)
            {
                var target = view;
                // Only a warning: the template is still written to.
                if (view.IsTemplate && view.GetNonControlledTemplateParameterIds().Contains(filtersParam))
                {
                    log.Add("NOTE    view template '" + view.Name + "': 'V/G Overrides Filters' is not ticked in its Include column, so the filters are stored in the template but views using it will NOT change. Tick Include, or apply to the views themselves.");
                }
                if (!view.IsTemplate && view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    var template = doc.GetElement(view.ViewTemplateId) as View;
                    // The template controls the view's filters when the filters parameter is not
                    // in its non-controlled set.
                    if (template != null && !template.GetNonControlledTemplateParameterIds().Contains(filtersParam))
                    {
                        if (!useViewTemplate)
                        {
                            log.Add("SKIPPED view '" + view.Name + "': its filters are controlled by view template '" + template.Name + "'.");
                            continue;
                        }
                        log.Add("NOTE    view '" + view.Name + "' is controlled by view template '" + template.Name + "' - applying to the template.");
                        target = template;
                    }
                }
                // The check is made on the target, which may be the template rather than the view.
                if (!target.AreGraphicsOverridesAllowed())
                {
                    log.Add("SKIPPED view '" + target.Name + "': this view type does not support filters.");
                }
                else if (seen.Add(target.Id))
                {
                    targets.Add(target);
                }
            }
            return targets;
        }

        /// <summary>A 'resolved once per run' cache of project-wide facts the filter rules consult for
        /// every filter - the unit settings, the filterable categories, and the parameter set of each
        /// category. Built lazily and shared across the filters a single run (or preview) processes.
        /// Because a RunContext lives for exactly one run (or preview), nothing is stale. Unit and
        /// category notes accumulate here so no LINE appears twice.</summary>
        internal sealed class RunContext
        {
            public readonly Document Doc;
            Units _units;
            ICollection<ElementId> _filterableCategories;
            readonly Dictionary<ElementId, ICollection<ElementId>> _paramsByCategory
                = new Dictionary<ElementId, ICollection<ElementId>>();
            /// <summary>Lines accumulated for the run log (unit-interpretation notes, collected once).</summary>
            public readonly List<string> UnitNotes = new List<string>();
            /// <summary>Categories a rule was left out of because the parameter is not defined for
            /// them, grouped per message. Collected here so the same line is printed once per run
            /// instead of once per filter carrying the rule.</summary>
            readonly Dictionary<string, List<string>> _leftOut = new Dictionary<string, List<string>>();
            /// <summary>Insertion order of <see cref="_leftOut"/>, so the log keeps the usual order.</summary>
            readonly List<string> _leftOutOrder = new List<string>();
            /// <summary>Display names of the built-in categories, resolved once each.</summary>
            readonly Dictionary<BuiltInCategory, string> _categoryNames = new Dictionary<BuiltInCategory, string>();

            public RunContext(Document doc) { Doc = doc; }

            public Units Units { get { return _units ?? (_units = Doc.GetUnits()); } }

            public ICollection<ElementId> FilterableCategories
            {
                // Resolved on first use and kept for the life of this context.
                get { return _filterableCategories ?? (_filterableCategories = ParameterFilterUtilities.GetAllFilterableCategories()); }
            }

            /// <summary>The filterable parameters of one category, cached per category.</summary>
            public ICollection<ElementId> ParamsOf(ElementId category)
            {
                ICollection<ElementId> p;
                if (!_paramsByCategory.TryGetValue(category, out p))
                {
                    // Asked one category at a time, so the result is exactly that category's
                    // parameters.
                    p = ParameterFilterUtilities.GetFilterableParametersInCommon(Doc, new List<ElementId> { category });
                    _paramsByCategory[category] = p;
                }
                return p;
            }

            /// <summary>Display name of a built-in category, resolved once. The fallback is Revit's
            /// own enum name minus the OST_ prefix.</summary>
            public string CategoryName(BuiltInCategory bic)
            {
                string name;
                if (_categoryNames.TryGetValue(bic, out name)) return name;
                name = null;
                try
                {
                    var cat = Category.GetCategory(Doc, bic);
                    if (cat != null) name = cat.Name;
                }
                catch (Exception) { }
                if (string.IsNullOrEmpty(name))
                {
                    var enumName = bic.ToString();
                    // e.g. OST_PipeCurves becomes PipeCurves.
                    name = enumName.StartsWith("OST_", StringComparison.Ordinal) ? enumName.Substring(4) : enumName;
                }
                _categoryNames[bic] = name;
                return name;
            }

            /// <summary>Records that a rule was left out for these categories, because the parameter is
            /// not defined there. 'what' is the rule's subject, already quoted
            /// ("'Pipe Flow'" or "The 'System Type'"); 'filterName' is the filter it belongs to.
            /// Flushed once into the log after the run, one note per message.</summary>
            public void NoteLeftOut(string what, List<string> categories, string filterName)
            {
                // An empty list records nothing, so callers can pass 'dropped' unconditionally.
                if (categories == null || categories.Count == 0) return;
                string message = what + " is not available for " + string.Join(", ", categories);
                List<string> names;
                if (!_leftOut.TryGetValue(message, out names))
                {
                    names = new List<string>();
                    _leftOut[message] = names;
                    _leftOutOrder.Add(message);
                }
                // A filter is named once per message, even if its rule is built twice.
                if (!names.Contains(filterName)) names.Add(filterName);
            }

            /// <summary>Writes the per-run notes collected here into the log - the category
            /// exclusions and the unit interpretations - once per run rather than once per
            /// occurrence.</summary>
            public void Flush(List<string> log)
            {
                foreach (var message in _leftOutOrder)
                {
                    var names = _leftOut[message];
                    // e.g. five filters give "5 filters ('a', 'b', 'c'...)".
                    string who = names.Count == 1
                        ? "'" + names[0] + "'"
                        : names.Count + " filters ('" + string.Join("', '", names.Take(3)) + "'" + (names.Count > 3 ? "..." : "") + ")";
                    log.Add("NOTE    " + message + " - those categories were left out of " + who + ".");
                }
                // Cleared after writing, so a second Flush on the same context adds no repeated
                // lines.
                _leftOut.Clear();
                _leftOutOrder.Clear();
                if (UnitNotes.Count > 0)
                {
                    log.Add("NOTE    number value(s) read in this project's units: "
                        + string.Join(", ", UnitNotes.Distinct()) + ".");
                    UnitNotes.Clear();
                }
            }
        }
    }
}
