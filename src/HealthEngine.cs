/*
 * Runs a set of read-only checks over a Revit document, turns each into scored rows and can write
 * those rows to an Excel workbook. Run works through the checks in a fixed order, and each check
 * appends HealthRow entries to the result's Rows list. Most rows go through Row, which sets status
 * from count and severity and points through PointsFor. The connectivity pass and the view list
 * are each gathered once and shared by several checks. When a check reports cancellation, Run
 * returns null instead of a partial result; Export takes a finished result with the same document
 * and config.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace MEPFilterManager
{
    // Model health: ONE run over the model, grouped by what each element is WRONG for,
    // with count, worst severity and a model health score. Every check counts its
    // elements only - nothing is changed.
    public static class HealthEngine
    {
        /// <summary>
        /// Each key identifies a check in HealthRow.Key, in the catalogue and in HealthOptions.Off;
        /// a check that produces several rows, such as Connections, repeats its key on each of
        /// them.
        /// </summary>
        public const string Connections = "connections", NoSystem = "nosystem", Split = "split",
            Slopes = "slopes", Insulation = "insulation", Worksets = "worksets", Templates = "templates",
            Sheets = "sheets", Warnings = "warnings", InPlace = "inplace", Cad = "cad", FileSize = "filesize";

        private const double FileSizePoints = 3;    // a file over the size limit costs a flat amount

        private const int MaxIds = 5000;            // element ids kept per check

        // Every available check, in one place; the UI shows this as its checkboxes.
        public static List<HealthCheck> Catalogue(Config cfg)
        {
            var tools = cfg.Tools;
            // Counts the enabled insulation rules, using InsulationEngine defaults when the config
            // has none, so the Insulation description shows how many rules the check will apply.
            int rules = (tools.Insulation ?? InsulationEngine.Defaults()).Count(r => r.Enabled);
            // Severity here is only the label shown beside each check; a row's real status comes
            // from Row or the check's own logic, so Revit warnings listed as Fix can end up Check
            // or OK. The list length becomes result.ChecksTotal.
            return new List<HealthCheck>
            {
                new HealthCheck { Key = Connections, Name = "Connections", Severity = "Fix",
                    Flags = "Open ends, missing fittings, touching but not connected, small gaps, loose terminals. Spare connectors are Info." },
                new HealthCheck { Key = NoSystem, Name = "Elements on no system", Severity = "Check",
                    Flags = "Pipes, ducts, fittings and terminals that belong to no system." },
                new HealthCheck { Key = Split, Name = "Systems split into parts", Severity = "Fix",
                    Flags = "A system whose elements are not all connected to each other." },
                new HealthCheck { Key = Slopes, Name = "Drainage pipes below minimum slope", Severity = "Fix",
                    Flags = "Slopes tool table (mm = %): " + tools.SlopeTable + ". Systems: " + tools.SlopeSystems + "." },
                new HealthCheck { Key = Insulation, Name = "Pipes and ducts missing insulation", Severity = "Check",
                    Flags = "Runs covered by the " + rules + " rule(s) switched on in the Insulation tool but without insulation." },
                new HealthCheck { Key = Worksets, Name = "Elements on the wrong workset", Severity = "Check",
                    Flags = "Workshared models only: elements not on the workset set for their system in View Manager." },
                new HealthCheck { Key = Templates, Name = "Views without a view template", Severity = "Check",
                    Flags = "Plans, ceiling plans, sections and 3D views with no view template." },
                new HealthCheck { Key = Sheets, Name = "Plans and sections not on any sheet", Severity = "Info",
                    Flags = "Counted for information only; working views are fine." },
                new HealthCheck { Key = Warnings, Name = "Revit warnings", Severity = "Fix",
                    Flags = "Any warning is Check; more than the limit below is Fix." },
                new HealthCheck { Key = InPlace, Name = "In-place families", Severity = "Check",
                    Flags = "Families modelled in place: they slow the model down and schedule badly." },
                new HealthCheck { Key = Cad, Name = "Imported CAD", Severity = "Check",
                    Flags = "CAD files imported instead of linked." },
                new HealthCheck { Key = FileSize, Name = "File size", Severity = "Check",
                    Flags = "The model file is larger than the limit below. Fixed cost of 3 points." },
            };
        }

        // Points (percent of the score) one failing CHECK loses; OK/Skipped/Error lose none.
        // Severity sets the ceiling, the count scales up to it.
        public static double PointsFor(string status, int count)
        {
            // Fix example: count 9 gives 5 + 4 x log10(10) = 9.0; the 15 cap is reached from count
            // 316 (5 + 4 x 2.501), and Max(0, count) keeps the logarithm defined for a negative
            // count.
            if (status == "Fix") return Math.Round(Math.Min(15.0, 5 + Math.Log10(1 + Math.Max(0, count)) * 4), 1);
            // Check example: count 9 gives 2 + 2 x 1 = 4.0; the 6 cap is reached from count 99
            // upwards.
            if (status == "Check") return Math.Round(Math.Min(6.0, 2 + Math.Log10(1 + Math.Max(0, count)) * 2), 1);
            // Info, OK, Skipped, Error and any other status cost nothing here; the file size check
            // sets its own Points instead.
            return 0;
        }

        // Runs the checks. progress receives a short message; cancelled() true aborts (null).
        // A failing check becomes an Error row and the run continues.
        public static HealthResult Run(Document doc, Config cfg, HealthOptions o, Action<string> progress = null, Func<bool> cancelled = null)
        {
            // The options are kept on the result so Export can report the limits and the
            // switched-off checks.
            var result = new HealthResult { Options = o };
            // The catalogue is used only for the total here and, at the end, for counting which
            // enabled checks actually ran.
            var all = Catalogue(cfg);
            result.ChecksTotal = all.Count;
            var tools = cfg.Tools;
            var rows = result.Rows;   // add to this, it is the same list the result returns
            // A check is on unless its key is listed in o.Off.
            Func<string, bool> on = k => !o.Off.Contains(k);
            // Without a cancel callback this is always false.
            Func<bool> stop = () => cancelled != null && cancelled();

            // This filter restricts the insulation, in-place and CAD collectors to elements in the
            // main model and primary design options.
            var main = QuantitiesEngine.MainAndPrimaryOptions(doc);

            // Runs one check: say it, run it, and if it throws record an Error row and go on.
            Func<string, string, string, Func<bool>, bool> run = (key, name, say, body) =>
            {
                // A switched-off check counts as success so the caller goes straight on.
                if (!on(key)) return true;
                // Returning false makes the caller return null from Run.
                if (stop()) return false;
                if (progress != null) progress(say);
                // Marks where this check's rows begin, so a failure can remove exactly what it
                // added.
                int first = rows.Count;
                // A body returning false means it was cancelled part-way; that passes out as false
                // without adding an Error row.
                try { if (!body()) return false; }
                catch (Exception ex)
                {
                    // Rows the body added before throwing are removed, so a failed check leaves
                    // exactly one Error row and no partial output.
                    rows.RemoveRange(first, rows.Count - first);
                    rows.Add(new HealthRow { Key = key, Check = name, Status = "Error", Detail = "This check could not run: " + ex.Message });
                }
                return true;
            };

            // --- connectivity: one pass feeds three checks ---
            if (on(Connections) || on(NoSystem) || on(Split))
            {
                // Cancellation is tested only before the pass starts; once running, the
                // connectivity check goes to the end.
                if (stop()) return null;
                if (progress != null) progress("Checking connections (this step cannot be stopped part-way) ...");
                List<IssueRow> issues = null;
                string connError = null;
                try
                {
                    // Open-air keywords come from a comma-separated config string: "a, ,b" gives
                    // ["a", "b"], and a null string gives an empty list.
                    var keywords = (cfg.OpenAirKeywords ?? "").Split(',').Select(w => w.Trim()).Where(w => w.Length > 0).ToList();
                    // Only the issue list is used; both out values are discarded.
                    issues = ConnectivityChecker.Run(doc, null, true, keywords, out _, out _);
                }
                catch (Exception ex) { connError = "This check could not run: " + ex.Message; }

                if (on(Connections))
                {
                    // A failed pass leaves issues null, and each enabled consumer of the pass
                    // reports the same error text.
                    if (issues == null) rows.Add(new HealthRow { Key = Connections, Check = "Connections", Status = "Error", Detail = connError });
                    else
                    {
                        // Each of these kinds gets its own row even with no matches, so the report
                        // always shows these five lines, OK when empty and Fix otherwise.
                        foreach (var kind in new[] { "Open end", "Fitting missing", "Touching but not connected", "Small gap", "Terminal not connected" })
                        {
                            var g = issues.Where(i => i.Kind == kind).ToList();
                            rows.Add(Row(Connections, "Connections - " + kind.ToLowerInvariant(), g.Count, 2,
                                g.Count == 0 ? "None." : "Fix them with Check Connections (Auto-connect handles gaps and missing fittings).",
                                g.SelectMany(i => i.Ids)));
                        }
                        // Equipment and fixture connectors use severity 0, so they show as Info
                        // and never cost points.
                        foreach (var kind in new[] { "Equipment connector not connected", "Fixture connector not connected" })
                        {
                            var g = issues.Where(i => i.Kind == kind).ToList();
                            rows.Add(Row(Connections, "Connections - " + kind.ToLowerInvariant(), g.Count, 0,
                                g.Count == 0 ? "None." : "Fine when the connectors are spare; otherwise connect them.",
                                g.SelectMany(i => i.Ids)));
                        }
                    }
                }
                if (on(NoSystem))
                {
                    if (issues == null) rows.Add(new HealthRow { Key = NoSystem, Check = "Elements on no system", Status = "Error", Detail = connError });
                    else
                    {
                        var g = issues.Where(i => i.Kind == "Not on any system").ToList();
                        rows.Add(Row(NoSystem, "Elements on no system", g.Count, 1,
                            g.Count == 0 ? "None." : "Connect them to the right network; see Check Connections.", g.SelectMany(i => i.Ids)));
                    }
                }
                if (on(Split))
                {
                    if (issues == null) rows.Add(new HealthRow { Key = Split, Check = "Systems split into parts", Status = "Error", Detail = connError });
                    else
                    {
                        // Split systems are recognised by the issue kind prefix "System in "; a
                        // null kind is excluded before the prefix test.
                        var g = issues.Where(i => i.Kind != null && i.Kind.StartsWith("System in ", StringComparison.Ordinal)).ToList();
                        // The detail names at most five systems: seven split systems show five
                        // names followed by ", ...".
                        rows.Add(Row(Split, "Systems split into parts", g.Count, 2,
                            g.Count == 0 ? "None."
                                : string.Join(", ", g.Select(p => p.Name).Take(5)) + (g.Count > 5 ? ", ..." : ""),
                            g.SelectMany(i => i.Ids)));
                    }
                }
            }

            // --- drainage pipes below the minimum slope ---
            if (!run(Slopes, "Drainage pipes below minimum slope", "Checking slopes ...", () =>
                {
                    int total;
                    // total receives how many horizontal drainage pipes were examined; progress
                    // and cancelled are handed on so the slope pass can stop itself.
                    var below = SlopeEngine.Check(doc, tools, out total, progress, cancelled);
                    // A null list means the slope pass was cancelled, and returning false makes
                    // Run return null.
                    if (below == null) return false;
                    rows.Add(Row(Slopes, "Drainage pipes below minimum slope", below.Count, 2,
                        total + " horizontal drainage pipe(s) checked against " + tools.SlopeTable + " (mm = %).", below.Select(r => r.Id)));
                    return true;
                })) return null;

            // --- insulation rules from the Insulation tool ---
            if (!run(Insulation, "Pipes and ducts missing insulation", "Checking insulation ...", () =>
                {
                    int covered;
                    // Uses the same default rules as Catalogue when the config has none, so the
                    // count shown there matches what is checked.
                    var list = MissingInsulation(doc, tools.Insulation ?? InsulationEngine.Defaults(), main, progress, cancelled, out covered);
                    if (list == null) return false;
                    // The detail picks one of three texts: no run covered by any rule, all covered
                    // runs insulated, or a share such as "3 of 40 run(s)".
                    rows.Add(Row(Insulation, "Pipes and ducts missing insulation", list.Count, 1,
                        covered == 0 ? "No pipe or duct is covered by an insulation rule."
                            : list.Count == 0 ? "All " + covered + " run(s) covered by a rule are insulated."
                            : list.Count + " of " + covered + " run(s) covered by a rule. Apply the rules with the Insulation tool.", list));
                    return true;
                })) return null;

            // --- worksets (only meaningful workshared) ---
            if (!run(Worksets, "Elements on the wrong workset", "Checking worksets ...", () =>
                {
                    // A Skipped row keeps this check out of ChecksRun, and it costs no points.
                    if (!doc.IsWorkshared)
                    {
                        rows.Add(new HealthRow { Key = Worksets, Check = "Elements on the wrong workset", Status = "Skipped", Detail = "The model is not workshared." });
                        return true;
                    }
                    int rules;
                    var wrong = WrongWorksets(doc, cfg, out rules);
                    // Also Skipped when no enabled rule names both an existing filter template and
                    // a workset of this model.
                    if (rules == 0)
                    {
                        rows.Add(new HealthRow { Key = Worksets, Check = "Elements on the wrong workset", Status = "Skipped", Detail = "No workset rule matches a workset of this model (View Manager, Worksets)." });
                        return true;
                    }
                    rows.Add(Row(Worksets, "Elements on the wrong workset", wrong.Count, 1,
                        wrong.Count == 0 ? "All on their system workset." : "Move them with View Manager, Worksets, Refresh.", wrong));
                    return true;
                })) return null;

            // --- views: templates and sheets ---
            if (on(Templates) || on(Sheets))
            {
                // The view list is gathered once for both view checks; a collection failure is
                // kept in viewError instead of being thrown here.
                if (stop()) return null;
                if (progress != null) progress("Checking views ...");
                List<View> views = null;
                string viewError = null;
                try
                {
                    // Only non-template floor plans, ceiling plans, 3D views and sections are
                    // considered.
                    views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => !v.IsTemplate
                            && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan
                                || v.ViewType == ViewType.ThreeD || v.ViewType == ViewType.Section))
                        .ToList();
                }
                catch (Exception ex) { viewError = "This check could not run: " + ex.Message; }

                run(Templates, "Views without a view template", "Checking views ...", () =>
                {
                    // Throwing hands the collection failure to run, which turns it into this
                    // check's Error row.
                    if (views == null) throw new InvalidOperationException(viewError);
                    var withoutTemplate = views.Where(v => v.ViewTemplateId == ElementId.InvalidElementId).ToList();
                    // Passing null ids gives an empty id list; the sorted view names go into
                    // Names, which Export lists on the Elements sheet.
                    var row = Row(Templates, "Views without a view template", withoutTemplate.Count, 1,
                        withoutTemplate.Count + " of " + views.Count + " plan, section and 3D views. Their names are in the Excel export.", null);
                    row.Names = withoutTemplate.Select(v => v.ViewType + ": " + v.Name).OrderBy(n => n).ToList();
                    rows.Add(row);
                    return true;
                });

                run(Sheets, "Plans and sections not on any sheet", "Checking views ...", () =>
                {
                    if (views == null) throw new InvalidOperationException(viewError);
                    // Collects the ids of every view placed on any sheet into one set for fast
                    // lookup.
                    var placed = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().SelectMany(sheet => sheet.GetAllPlacedViews()));
                    // 3D views are collected for the template check but left out of this one.
                    var notOnSheet = views.Where(v => v.ViewType != ViewType.ThreeD && !placed.Contains(v.Id)).ToList();
                    // Severity 0 makes this an Info row, so unplaced views never lower the score.
                    var row = Row(Sheets, "Plans and sections not on any sheet", notOnSheet.Count, 0,
                        "Working views are fine; drawings should be on sheets. Their names are in the Excel export.", null);
                    row.Names = notOnSheet.Select(v => v.ViewType + ": " + v.Name).OrderBy(n => n).ToList();
                    rows.Add(row);
                    return true;
                });
            }

            // --- Revit warnings ---
            if (!run(Warnings, "Revit warnings", "Reading warnings ...", () =>
                {
                    // Warnings bypass Row because their status depends on the o.WarnFix limit
                    // rather than on a fixed severity.
                    var warns = doc.GetWarnings();
                    // Groups warnings by description and lists the three most frequent, such as
                    // "12 x text; 5 x text", with each text cut to 70 characters by Short.
                    var topText = string.Join("; ", warns.GroupBy(w => w.GetDescriptionText()).OrderByDescending(g => g.Count()).Take(3)
                        .Select(g => g.Count() + " x " + Short(g.Key)));
                    // With WarnFix 100: 150 warnings give Fix, 40 give Check and 0 give OK. Count
                    // stays the full warning count, while Ids hold the distinct failing elements
                    // capped at MaxIds.
                    var row = new HealthRow { Key = Warnings, Check = "Revit warnings", Count = warns.Count,
                        Status = warns.Count > o.WarnFix ? "Fix" : (warns.Count > 0 ? "Check" : "OK"),
                        Detail = warns.Count == 0 ? "None."
                            : "Fix above " + o.WarnFix + ". Most frequent: " + topText,
                        Ids = warns.SelectMany(w => w.GetFailingElements()).Distinct().Take(MaxIds).ToList() };
                    // Example: 150 warnings at Fix cost 5 + 4 x log10(151) = 13.7 points.
                    row.Points = PointsFor(row.Status, row.Count);
                    rows.Add(row);
                    return true;
                })) return null;

            // --- in-place families ---
            if (!run(InPlace, "In-place families", "Checking families ...", () =>
                {
                    var ids = new List<ElementId>();
                    // For every in-place family, collects the instances of each of its types
                    // through FamilyInstanceFilter, restricted to the main model and primary
                    // options.
                    foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Where(f => f.IsInPlace))
                        foreach (ElementId sid in f.GetFamilySymbolIds())
                            ids.AddRange(new FilteredElementCollector(doc).WherePasses(new FamilyInstanceFilter(doc, sid)).WherePasses(main).ToElementIds());
                    // The count is of placed instances, not of families.
                    rows.Add(Row(InPlace, "In-place families", ids.Count, 1,
                        ids.Count == 0 ? "None."
                            : "They slow the model down and schedule badly; use loadable families.", ids));
                    return true;
                })) return null;

            // --- imported (not linked) CAD ---
            if (!run(Cad, "Imported CAD", "Checking CAD imports ...", () =>
                {
                    // Only import instances whose IsLinked is false are reported; linked CAD is
                    // fine.
                    var ids = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WherePasses(main).Cast<ImportInstance>()
                        .Where(i => !i.IsLinked).Select(i => i.Id).ToList();
                    rows.Add(Row(Cad, "Imported CAD", ids.Count, 1,
                        ids.Count == 0 ? "None." : "Link CAD files instead of importing them.", ids));
                    return true;
                })) return null;

            // --- file size ---
            if (!run(FileSize, "File size", "Checking file size ...", () =>
                {
                    // Skipped for cloud models, models never saved, and paths that do not exist on
                    // this computer.
                    if (doc.IsModelInCloud || string.IsNullOrEmpty(doc.PathName) || !File.Exists(doc.PathName))
                    {
                        rows.Add(new HealthRow { Key = FileSize, Check = "File size", Status = "Skipped",
                            Detail = "The model has no file on this computer (not saved yet, or a cloud model)." });
                        return true;
                    }
                    // Converts bytes to MB by 1024 x 1024: 314572800 bytes give 300.0 MB.
                    double mb = new FileInfo(doc.PathName).Length / 1048576.0;
                    // The test is strictly greater, so a file exactly at the limit is OK.
                    bool big = mb > o.FileMb;
                    // Count carries the rounded size in MB so it appears in the overview's Count
                    // column; the cost is the flat FileSizePoints however far the limit is
                    // exceeded.
                    rows.Add(new HealthRow { Key = FileSize, Check = "File size", Count = (int)Math.Round(mb),
                        Status = big ? "Check" : "OK",
                        Detail = Mep.Num(mb, 0) + " MB; Check above " + Mep.Num(o.FileMb, 0) + " MB."
                            + (doc.IsWorkshared ? " This is the local copy of a workshared model." : ""),
                        Points = big ? FileSizePoints : 0 });
                    return true;
                })) return null;

            // --- score and what counted ---
            result.PointsLost = Math.Round(rows.Sum(r => r.Points), 1);
            result.Score = (int)Math.Max(0, Math.Round(100 - result.PointsLost));
            // A key counts as not run if any of its rows is Skipped or Error, even when its other
            // rows succeeded.
            var notRun = new HashSet<string>(rows.Where(r => r.Status == "Skipped" || r.Status == "Error").Select(r => r.Key));
            // Only enabled checks that have no Skipped or Error row count as run.
            result.ChecksRun = all.Count(c => on(c.Key) && !notRun.Contains(c.Key));
            return result;
        }

        /// <summary>
        /// Builds a scored row: a count of 0 is always OK, otherwise severity 2 or more gives Fix,
        /// 1 gives Check and 0 gives Info.
        /// </summary>
        private static HealthRow Row(string key, string check, int count, int severity, string detail, IEnumerable<ElementId> ids)
        {
            var row = new HealthRow { Key = key, Check = check, Count = count };
            row.Status = count == 0 ? "OK" : (severity >= 2 ? "Fix" : (severity == 1 ? "Check" : "Info"));
            row.Detail = detail;
            // Null ids and duplicates are dropped and the list is capped at MaxIds, while Count
            // keeps the full number passed in.
            row.Ids = ids == null ? new List<ElementId>() : ids.Where(id => id != null).Distinct().Take(MaxIds).ToList();
            row.Points = PointsFor(row.Status, count);
            return row;
        }

        private static string Short(string s)
        {
            s = s ?? "";
            // Strings up to 70 characters stay unchanged; longer ones keep the first 67 plus
            // "...", for 70 in total.
            return s.Length <= 70 ? s : s.Substring(0, 67) + "...";
        }

        // Pipes and ducts covered by an enabled rule with no insulation on.
        private static List<ElementId> MissingInsulation(Document doc, IList<InsulationRule> rules, ElementFilter main, Action<string> progress, Func<bool> cancelled, out int covered)
        {
            // With no enabled rule the method returns an empty list with covered 0, which Run
            // reports as no run being covered.
            covered = 0;
            var ids = new List<ElementId>();
            // A null rule list and null entries are both tolerated.
            var active = (rules ?? new List<InsulationRule>()).Where(r => r != null && r.Enabled).ToList();
            if (active.Count == 0) return ids;
            // This progress helper both reports progress and checks for cancellation while the
            // loop runs.
            var prog = new Mep.Progress(progress, cancelled) { Every = 500 };
            var all = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticlassFilter(new List<Type> { typeof(Pipe), typeof(Duct) })).WherePasses(main);
            foreach (MEPCurve c in all.Cast<MEPCurve>())
            {
                // True means cancelled; the null return makes the caller abort Run.
                if (prog.Tick("Checking insulation")) return null;
                bool isPipe = c is Pipe;
                string type = InsulationEngine.SystemTypeName(c, isPipe);
                double size = Mep.SizeMm(c);
                // A run is covered when any enabled rule matches its pipe-or-duct kind, system
                // type name and size in millimetres.
                if (!active.Any(r => r.Matches(isPipe, type, size))) continue;
                covered++;
                // A covered run with no insulation ids is reported as missing insulation.
                if (InsulationLiningBase.GetInsulationIds(doc, c.Id).Count == 0) ids.Add(c.Id);
            }
            return ids;
        }

        // Workshared: elements whose workset does not match the workset set for their
        // system type (View Manager, Worksets, applied to this model by name).
        // "rules" = how many set rules match a workset of this model.
        private static List<ElementId> WrongWorksets(Document doc, Config cfg, out int rules)
        {
            rules = 0;
            var ids = new List<ElementId>();
            // Maps user workset names to integer ids without regard to case, so rule names match
            // regardless of capitals.
            var worksetIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Workset w in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets())
                worksetIds[w.Name] = w.Id.IntegerValue;

            // The first rule and filter that catch an element decide it; later ones skip it, so
            // the order of the configured rules matters.
            var decided = new HashSet<ElementId>();
            var logged = new List<string>();
            var ctx = new FilterEngine.RunContext(doc);
            foreach (var rule in (cfg.Worksets ?? new List<WorksetRule>()).Where(r => r != null && r.Enabled))
            {
                // The rule's filter template is found by name without regard to case; a null
                // template list finds nothing.
                var tpl = (cfg.Templates ?? new ObservableCollection<FilterTemplate>()).FirstOrDefault(x => string.Equals(x.Name, rule.Template, StringComparison.OrdinalIgnoreCase));
                int targetId;
                // A rule is skipped and not counted when its template is missing or has no
                // filters, or its trimmed workset name is not in this model.
                if (tpl == null || tpl.Filters == null || rule.Workset == null || !worksetIds.TryGetValue(rule.Workset.Trim(), out targetId)) continue;
                rules++;
                foreach (var f in tpl.Filters.Where(f => f.Enabled))
                {
                    // Elements caught by one enabled filter of the template; a null result
                    // contributes nothing.
                    var caught = FilterEngine.Caught(ctx, null, tpl, f, logged);
                    if (caught == null) continue;
                    foreach (var id in caught)
                    {
                        if (!decided.Add(id)) continue;
                        var el = doc.GetElement(id);
                        var p = el != null ? el.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) : null;
                        // Reports elements whose workset parameter differs from the rule's target;
                        // elements without that parameter or value are never reported.
                        if (p != null && p.HasValue && p.AsInteger() != targetId) ids.Add(id);
                    }
                }
            }
            return ids;
        }

        // --- Excel report: score per check, element list per check, and an Info sheet ---
        public static void Export(string path, HealthResult result, Document doc, Config cfg)
        {
            // The overview sheet has one line per result row, in the order Run added them.
            var overview = new Xlsx.Sheet { Name = "Model health" };
            overview.Header.AddRange(new[] { "Check", "Status", "Count", "Points", "Detail" });
            foreach (var r in result.Rows)
                overview.Rows.Add(new object[] { r.Check, r.Status, r.Count, r.Points > 0 ? (object)(-r.Points) : null, r.Detail });

            var elementsSheet = new Xlsx.Sheet { Name = "Elements" };
            elementsSheet.Header.AddRange(new[] { "Check", "Element id", "Category", "Name" });
            foreach (var r in result.Rows)
            {
                // At most 1000 ids per row are listed, although a row can hold up to MaxIds.
                foreach (ElementId id in r.Ids.Take(1000))
                {
                    Element el = doc.GetElement(id);
                    string cat = "", name = "";
                    // Category and name are read defensively: a deleted element shows "(deleted)",
                    // and a Revit API exception leaves both blank.
                    try { cat = el != null && el.Category != null ? el.Category.Name : ""; name = el != null ? el.Name : "(deleted)"; }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                    elementsSheet.Rows.Add(new object[] { r.Check, id.Value, cat, name });
                }
                // View names are listed without an element id, under the category "Views".
                foreach (string n in r.Names.Take(1000))
                    elementsSheet.Rows.Add(new object[] { r.Check, null, "Views", n });
                int listed = r.Ids.Count + r.Names.Count;
                // Adds a closing line when a list was cut at 1000, or when a counted, non-OK row
                // has nothing to list; file size is excluded because its Count is megabytes.
                if (r.Ids.Count > 1000 || r.Names.Count > 1000
                    || ((r.Ids.Count == 0 && r.Names.Count == 0 && r.Count > 0 && r.Key != FileSize && r.Status != "OK")))
                    elementsSheet.Rows.Add(new object[] { r.Check, null, "", listed == 0
                        ? "(no element list for this check)" : "... only the first " + 1000 + " are listed" });
            }

            var o = result.Options;
            var info = new Xlsx.Sheet { Name = "Info", Filter = false, Freeze = false };
            info.Header.AddRange(new[] { "Item", "Value" });
            info.Rows.Add(new object[] { "Project", doc.Title });
            if (!string.IsNullOrEmpty(doc.PathName)) info.Rows.Add(new object[] { "Model file", doc.PathName });
            // The timestamp uses the invariant culture, so the format is the same on every
            // machine.
            info.Rows.Add(new object[] { "Exported", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) });
            info.Rows.Add(new object[] { "By", "AT Tools 1.5.1 - Model Health" });
            info.Rows.Add(new object[] { "Score", result.Score + " / 100" });
            info.Rows.Add(new object[] { "Points lost", result.PointsLost.ToString("0.0", CultureInfo.InvariantCulture) });
            info.Rows.Add(new object[] { "Checks run", result.ChecksRun + " of " + result.ChecksTotal });
            // Names of switched-off checks come from the catalogue, so they match the labels the
            // user saw.
            var off = Catalogue(cfg).Where(c => o.Off.Contains(c.Key)).Select(c => c.Name).ToList();
            info.Rows.Add(new object[] { "Checks switched off", off.Count == 0 ? "none" : string.Join(", ", off) });
            info.Rows.Add(new object[] { "Warnings limit", "Fix above " + o.WarnFix });
            info.Rows.Add(new object[] { "File size limit", "Check above " + Mep.Num(o.FileMb, 0) + " MB" });
            // These notes restate PointsFor, FileSizePoints and the main-model filter, so they
            // must change together with that code.
            string[] notes =
            {
                "Score = 100 minus the points of every row, never below 0.",
                "A Fix row costs 5 + 4 x log10(1 + count) points, at most 15. A Check row costs 2 + 2 x log10(1 + count) points, at most 6.",
                "A file over the size limit costs 3 points. OK, Info, Skipped and Error rows cost nothing.",
                "Checks that are switched off or skipped are not in the score, so compare scores only between runs with the same checks.",
                "The whole model is checked: main model and primary design options. Linked models are not checked.",
            };
            // Only the first note carries the "Notes" label; the rest leave the Item column empty.
            for (int i = 0; i < notes.Length; i++)
                info.Rows.Add(new object[] { i == 0 ? "Notes" : "", notes[i] });

            // Sheets are written in this order: overview, element list, then Info.
            Xlsx.Write(path, new List<Xlsx.Sheet> { overview, elementsSheet, info });
        }
    }
}
