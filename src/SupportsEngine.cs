/*
 * Plans and places hangers under horizontal MEP runs in a Revit model, in two steps. Find reads
 * the model without changing it: it keeps the straight horizontal pipes, ducts or trays in scope,
 * chains them into runs through Runs, Next and Continues, spaces positions along each run, and
 * measures each rod up to floors, roofs or framing through an AboveGrid built from the model and
 * its loaded links. The SupportPlan it returns holds rows, ids to remove and notes. Create then
 * carries out that plan inside one transaction. Earlier hangers are matched by a key made of the
 * host segment id and an ordinal, so their marks carry over; Existing, Count, DeleteAll and Export
 * read or clear the hangers already placed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace MEPFilterManager
{
    // Hangers under horizontal pipes, ducts and cable trays.
    //
    // A run is every straight piece that is connected to the next one, has the
    // same size and goes the same way. Hangers are spread evenly along the run at
    // no more than the spacing for the service (the pipe table by size, a set
    // distance for ducts and trays). A run too short for two hangers gets one in
    // the middle. Each rod goes from the top of the run, insulation included, up
    // to the underside of the slab, roof or beam above it.
    public static class SupportsEngine
    {
        /// <summary>
        /// Written into ApplicationId of every DirectShape hanger. OldSupports, Count and Existing
        /// recognise built-in hangers only by an exact match on this value, so changing it leaves
        /// the hangers already placed unrecognised and they are never refreshed or removed.
        /// </summary>
        public const string AppId = "LanmeTo.Support";
        /// <summary>
        /// Prefix of the instance comment on both kinds of hanger. IsFamilySupport requires a
        /// comment to start with it and FamilyKey cuts it off to read the key, so family hangers
        /// are found again only while this text stays the same.
        /// </summary>
        private const string FamilyComment = "AT Support";
        private const string ShapeName = "AT Support";
        /// <summary>
        /// A mark is this prefix plus the serial formatted with MarkFormat, so serial 7 becomes
        /// "H-007" and serial 1234 becomes "H-1234". OldSupports reads the trailing number back so
        /// that new serials continue after the highest one in the model.
        /// </summary>
        private const string MarkPrefix = "H-";
        private const string MarkFormat = "000";

        /// <summary>
        /// A zero or negative setting falls back to 3.0 m. The result is in metres, and Find
        /// converts it to internal feet through Mep.Ft(metres * 1000).
        /// </summary>
        public static double MaxRodM(ToolsSettings s)
        {
            return s.SupportMaxRodM > 0 ? s.SupportMaxRodM : 3.0;
        }

        /// <summary>
        /// A zero or negative setting falls back to 1.5 m. It is used only for runs whose first
        /// segment is neither a Pipe nor a Duct.
        /// </summary>
        public static double TraySpacingM(ToolsSettings s)
        {
            return s.SupportTraySpacingM > 0 ? s.SupportTraySpacingM : 1.5;
        }

        // A run shorter than this gets no hanger
        static readonly double ShortRun = Mep.Ft(300);

        // How far up to look for structure above a hanger
        static readonly double Search = Mep.Ft(15000);

        // The rod length used for a hanger that has nothing above it
        static readonly double NominalRod = Mep.Ft(500);

        /// <summary>
        /// Offers family types usable as a hanger. A type qualifies when it is in one of the three
        /// categories that IsSupportCategory accepts and its family is one-level based, which
        /// PlaceFamily depends on because it passes a Level to NewFamilyInstance. The list is
        /// sorted by family name and then by type name.
        /// </summary>
        public static List<FamilySymbol> Families(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(f => f.Category != null && IsSupportCategory(f.Category)
                            && f.Family != null
                            && f.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased)
                .OrderBy(f => f.FamilyName).ThenBy(f => f.Name).ToList();
        }

        /// <summary>
        /// Compares the raw category id with three built-in categories. FamilySupports filters on
        /// the same three, so a hanger family in any other category would be offered nowhere and
        /// also never found again afterwards.
        /// </summary>
        private static bool IsSupportCategory(Category c)
        {
            var id = c.Id.Value;
            return id == (long)BuiltInCategory.OST_PipeAccessory
                || id == (long)BuiltInCategory.OST_GenericModel
                || id == (long)BuiltInCategory.OST_DuctAccessory;
        }

        // --- Finding the hanger positions -------------------------------------

        public static SupportPlan Find(Document doc, ToolsSettings s,
            ICollection<ElementId> scope, string scopeLabel, bool forFamily,
            Action<string> progress = null, Func<bool> cancelled = null)
        {
            // Find leaves the model unchanged. A null scope means the whole model and an empty
            // scope returns only a note. A null return means the user cancelled, so callers must
            // check for it before using the plan. Here the plan label defaults to "whole model" so
            // every note can name the scope.
            var plan = new SupportPlan { ScopeLabel = scopeLabel ?? "whole model" };

            // The ticked services become the class list for the ElementMulticlassFilter used
            // below. If none are ticked the plan comes back with only a note.
            var types = new List<Type>();
            if (s.SupportPipes)  types.Add(typeof(Pipe));
            if (s.SupportDucts)  types.Add(typeof(Duct));
            if (s.SupportTrays)  types.Add(typeof(CableTray));
            if (types.Count == 0)
            {
                plan.Notes.Add("Tick pipes, ducts and/or cable trays.");
                return plan;
            }
            if (scope != null && scope.Count == 0)
            {
                plan.Notes.Add("Nothing in the " + plan.ScopeLabel + " to look at.");
                return plan;
            }

            // Only family placement needs a level, because PlaceFamily hosts the instance on
            // row.LevelElement. DirectShape hangers can still be planned in a project that has no
            // levels.
            var levels = SleevesEngine.Levels(doc);
            if (forFamily && levels.Count == 0)
            {
                plan.Notes.Add("The project has no levels - a family hanger needs one.");
                return plan;
            }
            // Builds the pipe spacing table from the setting. Mep.Lookup reads it later for each
            // pipe run, using the run's largest size.
            var table = Mep.Table(s.SupportPipeSpacing);

            // Reports on every 20th tick. A true result from Tick is treated as cancellation, and
            // Find then returns null.
            var prog = new Mep.Progress(progress, cancelled) { Every = 20 };
            prog.Say("Collecting pipes, ducts and trays ...");
            // Holds every element of the ticked classes in scope, including risers, small sizes
            // and demolished ones that are filtered out below. The old-hanger loop uses this set,
            // so a hanger whose pipe became sloped or too small is still removed.
            var collected = new HashSet<long>();
            var candidates = new Dictionary<ElementId, MEPCurve>();
            foreach (MEPCurve c in Mep.MainModel(
                (scope == null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, scope))
                    .WherePasses(new ElementMulticlassFilter(types))).Cast<MEPCurve>())
            {
                collected.Add(c.Id.Value);
                var line = Mep.LineOf(c);
                if (line == null) continue;
                // The line direction is a unit vector, so a Z component above 0.05 means a slope
                // steeper than about 2.9 degrees. Such a piece counts as a rise and gets no
                // hanger.
                if (Math.Abs(line.Direction.Z) > 0.05) continue;          // a rise, not a run
                if (Mep.SizeMm(c) < s.SupportMinSizeMm) continue;
                if (Mep.IsDemolished(c)) continue;
                candidates[c.Id] = c;
            }

            // Chains the candidates into runs. Each candidate ends up in exactly one run, so
            // plan.Runs also counts single-segment runs.
            var runs = Runs(candidates);
            plan.Runs = runs.Count;

            // serial starts at the highest trailing number among existing marks, so new marks
            // never reuse a number that is already in the model.
            int serial;
            var oldOnes = OldSupports(doc, out serial);
            var oldByKey = new Dictionary<string, Old>();
            // If two old hangers share a key, for example after a copy, only the first is kept for
            // matching. The other is still removed below if its host was collected, and it counts
            // as gone.
            foreach (var o in oldOnes)
                if (!string.IsNullOrEmpty(o.Key) && !oldByKey.ContainsKey(o.Key)) oldByKey[o.Key] = o;

            // above stays null when there are no runs, which skips the expensive reading of
            // structure geometry. The guard at the RodTo call covers this case.
            AboveGrid above = null;
            if (runs.Count > 0)
            {
                prog.Say("Reading slabs, roofs and beams above ...");
                above = StructureAbove(doc);
                if (above.Count == 0)
                    plan.Notes.Add("No floor, roof or beam was found in this model or its loaded links, " +
                        "so no rod length can be measured.");
            }
            var maxRod = Mep.Ft(MaxRodM(s) * 1000);

            // Marks handed out in this plan, used to keep every mark in the plan distinct.
            var marks = new HashSet<string>();
            var matchedOlds = new HashSet<Old>();
            var onRunCount = new Dictionary<ElementId, int>();
            int noStructure = 0, tooLong = 0, tooShort = 0, inside = 0;
            foreach (Run run in runs)
            {
                // Ticks once per run, not once per hanger. A cancellation throws away the partial
                // plan and returns null.
                if (prog.Tick("Working out hangers (" + plan.Rows.Count + " so far)"))
                    return null;

                if (run.Length < ShortRun)
                {
                    tooShort++;
                    continue;
                }

                var first = run.Segments[0];
                // Continues accepts segments within 1 mm of the seed size, so the sizes inside a
                // run can differ slightly. The largest one picks the pipe spacing.
                double sizeMm = run.Segments.Max(c => Mep.SizeMm(c));
                // Pipes look up the table by size, ducts use the duct setting directly, and
                // everything else uses the tray spacing. The run's first segment decides the kind,
                // which is safe because Continues only chains segments of the same type.
                double spacingM = first is Pipe ? Mep.Lookup(table, sizeMm, 3)
                    : first is Duct ? s.SupportDuctSpacingM : TraySpacingM(s);
                // The 0.3 m floor stops a zero or negative duct or table spacing from producing an
                // endless number of hangers. The end offset is clamped to between 0 and half the
                // spacing.
                double spacing = Mep.Ft(Math.Max(0.3, spacingM) * 1000);
                double endOffset = Math.Min(Math.Max(0, Mep.Ft(s.SupportEndOffsetM * 1000)), spacing / 2);

                // Evenly spread between the end offsets, or one in the middle
                var positions = new List<double>();
                // Example: a 10 m run with 3 m spacing and 0.5 m end offsets gives a span of 9 m
                // and count = ceil(3) + 1 = 4, with step 3 m, so hangers land at 0.5, 3.5, 6.5 and
                // 9.5 m. The 1e-9 stops an exact multiple from gaining an extra hanger through
                // rounding. A span under half the spacing, such as a 1 m run, gives one hanger at
                // its middle.
                double span = run.Length - 2 * endOffset;
                if (span < spacing / 2)
                    positions.Add(run.Length / 2);
                else
                {
                    int count = (int)Math.Ceiling(span / spacing - 1e-9) + 1;
                    double step = span / (count - 1);
                    for (int i = 0; i < count; i++)
                        positions.Add(endOffset + i * step);
                }

                // The run direction is flattened to the horizontal plane. It becomes
                // row.Direction, which turns the family or orients the bar. A direction with no
                // horizontal part cannot orient a hanger, so that run is skipped.
                var dir = new XYZ(run.Direction.X, run.Direction.Y, 0);
                if (dir.GetLength() < 1e-6) continue;
                dir = dir.Normalize();

                // At can move a position that falls in a fitting gap onto a segment, so two
                // positions can end up close together. A position within 50 mm of the last one
                // kept is dropped.
                double last = double.MinValue;
                foreach (double position in positions)
                {
                    double t = position;
                    // t comes back possibly moved onto the chosen segment, and the rest of this
                    // iteration uses the moved value.
                    MEPCurve seg = run.At(ref t);
                    if (t - last < Mep.Ft(50)) continue;                    // two on top of each other
                    last = t;

                    var segLine = Mep.LineOf(seg);
                    // Projects the point on the run's overall axis onto the segment's own line.
                    // This keeps the hanger on the real centreline when segments are slightly
                    // offset within Continues' tolerance.
                    var onRun = run.Start + run.Direction * t;
                    var at = segLine.GetEndPoint(0) + segLine.Direction
                        * (onRun - segLine.GetEndPoint(0)).DotProduct(segLine.Direction);

                    double width, height;
                    bool round;
                    // The section is widened and heightened by the insulation on both sides, so
                    // the rod starts at the insulation surface and the hanger clears it.
                    SleevesEngine.Section(seg, out width, out height, out round);
                    double insulation = SleevesEngine.InsulationThickness(doc, seg);
                    width += 2 * insulation;
                    height += 2 * insulation;

                    var top = at + XYZ.BasisZ * (height / 2);
                    // RodTo returns double.MaxValue when nothing is above within Search, and that
                    // value is the sentinel tested next.
                    double rod = above != null ? above.RodTo(top, Search) : double.MaxValue;
                    string note = "";
                    // With no structure above, the position is either skipped or given NominalRod.
                    // The note starts with " - ", and Create keeps everything from that point
                    // onward when it rewrites the status.
                    if (rod == double.MaxValue)
                    {
                        noStructure++;
                        if (s.SupportSkipNoStructure) continue;
                        rod = NominalRod;
                        note = " - no structure found above, rod drawn 500 mm";
                    }
                    else
                    {
                        // RodTo clamps to zero when the point is inside a solid, so any rod under
                        // 10 mm is treated as inside or touching the structure.
                        if (rod < Mep.Ft(10))
                        {
                            inside++;
                            continue;
                        }
                        if (rod > maxRod)
                        {
                            tooLong++;
                            continue;
                        }
                    }

                    // The key is the segment id plus this hanger's ordinal on that segment, so the
                    // third hanger on segment 12345 gets "12345|3". It only matches the old hanger
                    // at the same place while the spacing and the number of positions on that
                    // segment stay the same.
                    int before;
                    onRunCount[seg.Id] = (onRunCount.TryGetValue(seg.Id, out before) ? before : 0) + 1;
                    string key = seg.Id + "|" + onRunCount[seg.Id].ToString(CultureInfo.InvariantCulture);

                    Old old;
                    oldByKey.TryGetValue(key, out old);
                    if (old != null) matchedOlds.Add(old);
                    string mark = old != null ? old.Mark : null;
                    // The old mark is reused when it matched and is not yet taken in this plan.
                    // Otherwise serial is increased until the new mark is free, so after serial 41
                    // the next new hanger is "H-042".
                    if (string.IsNullOrEmpty(mark) || !marks.Add(mark))
                    {
                        do
                            mark = MarkPrefix + (++serial).ToString(MarkFormat, CultureInfo.InvariantCulture);
                        while (!marks.Add(mark));
                    }

                    // The level is the one below the underside of the insulated run. It can be
                    // null, and then the row's level text is left empty.
                    var level = SleevesEngine.LevelBelow(levels, at.Z - height / 2);
                    var row = new SupportRow
                    {
                        HostId = seg.Id,
                        Mark = mark,
                        Level = level != null ? level.Name : "",
                        LevelElement = level,
                        Service = SleevesEngine.ServiceOf(seg),
                        System = SleevesEngine.SystemOf(seg),
                        Size = Mep.SizeText(seg),
                        RodMm = Math.Round(Mep.Mm(rod)),
                        At = at,
                        Direction = dir,
                        Width = width,
                        Height = height,
                        Rod = rod,
                        Key = key
                    };
                    // A locked old hanger is kept and not recreated. The old-hanger loop below
                    // finds it too and counts it in plan.Locked instead of removing it.
                    if (old != null && old.Locked)
                    {
                        row.Create = false;
                        row.Id = old.Id;
                        row.Status = "Kept (in a group or owned by another user)";
                    }
                    else
                        row.Status = (old != null ? "Refresh" : "New") + note;
                    plan.Rows.Add(row);
                }
            }

            // Earlier hangers on the runs looked at, and in the whole model those whose run is gone
            bool wholeModel = scope == null;
            foreach (var o in oldOnes)
            {
                bool onCollected = o.HostId >= 0 && collected.Contains(o.HostId);
                bool orphan = wholeModel
                    && (o.HostId < 0 || doc.GetElement(new ElementId(o.HostId)) == null);
                if (!onCollected && !orphan) continue;
                if (o.Locked)
                    plan.Locked++;
                else
                {
                    plan.Remove.Add(o.Id);
                    if (!matchedOlds.Contains(o)) plan.Gone++;
                }
            }

            // Every count gathered in the loop becomes a note here. The 15 m, 500 mm and 0.3 m in
            // the texts are Search, NominalRod and ShortRun.
            if (candidates.Count == 0)
                plan.Notes.Add("No horizontal run of the ticked services in the " + plan.ScopeLabel + ".");
            if (tooLong > 0)
                plan.Notes.Add(tooLong + " hanger(s) left out: the structure above is more than "
                    + Mep.Num(MaxRodM(s), 2) + " m up (longest rod, Options tab). "
                    + "These runs need another kind of support.");
            if (noStructure > 0)
                plan.Notes.Add(noStructure + " position(s) have no slab, roof or beam above within 15 m - "
                    + (s.SupportSkipNoStructure ? "no hanger there."
                        : "hanger drawn with a 500 mm rod and flagged in the schedule."));
            if (inside > 0)
                plan.Notes.Add(inside + " position(s) are inside or touching the structure - no hanger there.");
            if (tooShort > 0)
                plan.Notes.Add(tooShort + " run(s) under 0.3 m - no hanger.");
            if (plan.Locked > 0)
                plan.Notes.Add(plan.Locked + " existing AT support(s) are in a group or owned by another user "
                    + "- they are left as they are.");
            return plan;
        }

        // --- Creating the hangers ---------------------------------------------

        public static List<string> Create(Document doc, SupportPlan plan,
            FamilySymbol family, Action<string> progress = null, Func<bool> cancelled = null)
        {
            // Create applies the plan in a single transaction. Old hangers are deleted first, then
            // each row with Create set is placed as a family instance when a family is given,
            // otherwise as a DirectShape. A Revit API exception on one row is recorded and
            // skipped, while any other exception rolls everything back and is rethrown.
            var messages = new List<string>();
            var todo = plan.Rows.Where(r => r.Create).ToList();
            // An empty plan still returns its notes, so the user sees why nothing was found.
            if (todo.Count == 0 && plan.Remove.Count == 0)
            {
                messages.Add("Nothing to do: no hanger position found in the " + plan.ScopeLabel + ".");
                messages.AddRange(plan.Notes);
                return messages;
            }

            var prog = new Mep.Progress(progress, cancelled) { Every = 25 };
            var created = new List<KeyValuePair<SupportRow, ElementId>>();
            int failures = 0;
            bool rodSet = false;
            using (var t = new Transaction(doc, "AT Tools - Supports"))
            {
                var quiet = RevitCommon.Start(t);
                try
                {
                    if (plan.Remove.Count > 0)
                        doc.Delete(plan.Remove);

                    // Revit needs a family type to be active, followed by a regeneration, before
                    // NewFamilyInstance can place it.
                    if (family != null && !family.IsActive)
                    {
                        family.Activate();
                        doc.Regenerate();
                    }

                    foreach (var row in todo)
                    {
                        // Cancelling rolls back the whole transaction, including the deletions
                        // already made, so the model is left unchanged.
                        if (prog.Tick("Placing hangers (" + created.Count + " of " + todo.Count + ")"))
                        {
                            t.RollBack();
                            return new List<string> { "Stopped by the user - nothing was changed." };
                        }
                        try
                        {
                            // rodSet is passed by reference and becomes true once any instance
                            // accepts a length parameter. It drives the message at the end.
                            ElementId id = family != null
                                ? PlaceFamily(doc, family, row, ref rodSet)
                                : PlaceShape(doc, row);
                            created.Add(new KeyValuePair<SupportRow, ElementId>(row, id));
                        }
                        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                        {
                            failures++;
                            row.Status = "Not created: " + ex.Message;
                            // Only the first ten failures get their own message; the rest are
                            // summarised as one count after the commit.
                            if (failures <= 10) messages.Add("[" + row.HostId + "]: hanger not created (" + ex.Message + ").");
                        }
                    }
                }
                catch { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); throw; }

                string failure;
                // Row ids and statuses are updated only after a successful commit, so a failed
                // commit leaves the placed rows still marked as planned.
                if (!RevitCommon.Commit(t, quiet, out failure))
                    return new List<string> { "ERROR, nothing was changed: " + failure };
            }
            foreach (var cr in created)
            {
                // Example: "New - no structure found above, rod drawn 500 mm" becomes "Placed - no
                // structure found above, rod drawn 500 mm", so the warning survives into the
                // schedule.
                cr.Key.Id = cr.Value;
                int dash = cr.Key.Status.IndexOf(" - ", StringComparison.Ordinal);
                cr.Key.Status = "Placed" + (dash >= 0 ? cr.Key.Status.Substring(dash) : "");
            }
            messages.Insert(0, "Placed " + created.Count + " hanger(s) on " + plan.Runs + " run(s) in the "
                + plan.ScopeLabel
                + (family != null ? " (family " + family.FamilyName + " : " + family.Name + ")"
                    : " (AT rod and bar, Generic Models)")
                + "."
                + (plan.Remove.Count <= 0 ? ""
                    : " " + plan.Remove.Count + " previous AT support(s) were replaced or removed (marks kept)."));
            if (family != null && created.Count > 0 && !rodSet)
                messages.Add("The family has no length parameter named Rod Length, Hanger Length or Length " +
                    "that can be set - the rod length is in the schedule only.");
            if (failures > 10)
                messages.Add((failures - 10) + " more hanger(s) could not be created.");
            messages.AddRange(plan.Notes);
            // The deleted ids are cleared, so a later Create with the same plan does not try to
            // delete them again.
            plan.Remove.Clear();
            return messages;
        }

        // --- The runs ---------------------------------------------------------

        // Every candidate belongs to one run: start at the lowest id, walk both
        // ways through connected pieces and in-line fittings.
        static List<Run> Runs(Dictionary<ElementId, MEPCurve> candidates)
        {
            // Seeds are taken in ascending id order, which makes the runs the same from one run of
            // Find to the next. Each seed walks away from its End (i = 0) and then from its Start
            // (i = 1), always comparing against the seed's own direction and size rather than the
            // last piece's. The shared used set keeps every candidate in exactly one run.
            var runs = new List<Run>();
            var used = new HashSet<ElementId>();
            foreach (var first in candidates.Values.OrderBy(c => c.Id.Value))
            {
                if (!used.Add(first.Id)) continue;
                var run = new Run();
                run.Segments.Add(first);
                var line = Mep.LineOf(first);
                run.Direction = line.Direction;
                run.Start = line.GetEndPoint(0); run.End = line.GetEndPoint(1);
                var size = Mep.SizeMm(first);
                for (int i = 0; i < 2; i++)
                {
                    var cur = first;
                    var tip = i == 0 ? run.End : run.Start;
                    while (true)
                    {
                        var next = Next(cur, tip, line.Direction, size, candidates, used);
                        if (next == null) break;
                        used.Add(next.Id);
                        run.Segments.Add(next);
                        var nextLine = Mep.LineOf(next);
                        // The tip moves to whichever end of the added segment lies farther from
                        // the old tip, which is its far end.
                        tip = nextLine.GetEndPoint(0).DistanceTo(tip) > nextLine.GetEndPoint(1).DistanceTo(tip)
                            ? nextLine.GetEndPoint(0) : nextLine.GetEndPoint(1);
                        cur = next;
                    }
                    if (i == 0) run.End   = tip;
                    else        run.Start = tip;
                }
                // Start and End are now the outer tips, so the direction is recomputed across the
                // whole run. The seed direction is kept when both tips coincide.
                if (run.Start.DistanceTo(run.End) > 1e-6)
                    run.Direction = (run.End - run.Start).Normalize();
                runs.Add(run);
            }
            return runs;
        }

        // The next piece of the run at this tip, directly connected or through a fitting
        static MEPCurve Next(MEPCurve current, XYZ tip, XYZ direction, double sizeMm,
            Dictionary<ElementId, MEPCurve> candidates, HashSet<ElementId> seen)
        {
            // Looks only at End connectors within 2 mm of the tip that are connected to something.
            // A connected candidate segment is tested with Continues directly. A family instance
            // that has an MEP connector manager is treated as a fitting and looked through. Any
            // other owner, such as a sloped pipe that is not a candidate, ends the run there.
            foreach (Connector c in current.ConnectorManager.Connectors)
            {
                if (c.ConnectorType != ConnectorType.End) continue;
                if (c.Origin.DistanceTo(tip) > Mep.Ft(2)) continue;     // this is not the end
                if (!c.IsConnected) continue;                           // nothing further on
                foreach (Connector other in c.AllRefs)
                {
                    if (other.ConnectorType != ConnectorType.End) continue;
                    if (other.Owner == null || other.Owner.Id == current.Id) continue;
                    MEPCurve next;
                    if (candidates.TryGetValue(other.Owner.Id, out next))
                    {
                        if (seen.Contains(next.Id)) continue;
                        if (Continues(current, next, tip, direction, sizeMm)) return next;
                        continue;
                    }
                    var fi = other.Owner as FamilyInstance;
                    var mc = fi == null ? null : fi.MEPModel == null ? null : fi.MEPModel.ConnectorManager;
                    if (mc == null) continue;
                    // A fitting: look through it to the piece on its other side
                    foreach (Connector fittingEnd in mc.Connectors)
                    {
                        if (fittingEnd.ConnectorType != ConnectorType.End) continue;
                        // Skips the fitting connector the walk came in through, which sits at the
                        // same point as other.
                        if (fittingEnd.Origin.DistanceTo(other.Origin) < 0.001) continue;
                        if (!fittingEnd.IsConnected) continue;
                        var ahead = fittingEnd.Origin - tip;
                        // A connector more than 1.5 m from the tip, or more than 10 mm off the
                        // run's axis, is ignored. This leaves out long fittings and the branch of
                        // a tee, so the run only passes straight through a fitting.
                        if (ahead.GetLength() > Mep.Ft(1500)) continue;
                        // Only a fitting in line with the run
                        if ((ahead - direction * ahead.DotProduct(direction)).GetLength()
                            > Mep.Ft(10)) continue;
                        foreach (Connector far in fittingEnd.AllRefs)
                        {
                            if (far.ConnectorType != ConnectorType.End) continue;
                            if (far.Owner == null || far.Owner.Id == other.Owner.Id) continue;
                            MEPCurve beyond;
                            if (!candidates.TryGetValue(far.Owner.Id, out beyond)) continue;
                            if (seen.Contains(beyond.Id)) continue;
                            // The piece on the far side must not be the current segment itself.
                            // Continues is tested at the fitting's far connector, not at the tip.
                            if (beyond.Id == current.Id) continue;
                            if (!Continues(current, beyond, fittingEnd.Origin, direction, sizeMm)) continue;
                            return beyond;
                        }
                    }
                }
            }
            return null;
        }

        // A segment continues the run when it is the same kind and size, sits on
        // the same centreline and goes the same way.
        static bool Continues(MEPCurve current, MEPCurve next, XYZ joint, XYZ direction,
            double sizeMm)
        {
            // Requires the same class, a size within 1 mm, and parallel directions with |dot|
            // above 0.99996, which is about 0.5 degrees. The absolute value lets a segment drawn
            // the opposite way still count. Its near end must be within 10 mm of the joint, and
            // its far end may stray from the axis by at most 10 mm or 0.9 % of its distance, for
            // example 45 mm at 5 m.
            var line = Mep.LineOf(next);
            if (line == null) return false;
            if (next.GetType() != current.GetType()) return false;
            if (Math.Abs(Mep.SizeMm(next) - sizeMm) > 1) return false;
            if (Math.Abs(line.Direction.DotProduct(direction)) <= 0.99996) return false;
            XYZ far = line.GetEndPoint(0), near = line.GetEndPoint(1);
            // Swaps the ends so that near is the one closer to the joint.
            if (far.DistanceTo(joint) < near.DistanceTo(joint))
            {
                var t = far; far = near; near = t;
            }
            if (near.DistanceTo(joint) > Mep.Ft(10)) return false;
            var off = far - joint;
            return (off - direction * off.DotProduct(direction)).GetLength()
                <= Math.Max(Mep.Ft(10), 0.009 * off.GetLength());
        }

        // --- The structure above ----------------------------------------------

        static AboveGrid StructureAbove(Document doc)
        {
            // Gathers floors, roofs and structural framing from this document and from every link
            // whose document is loaded, and skips demolished elements and those with no bounding
            // box. Each source keeps its link transform, and the grid is sorted at the end because
            // RodTo depends on each cell's ascending order.
            var grid = new AboveGrid();
            var filter = new ElementMulticategoryFilter(new List<BuiltInCategory> {
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_StructuralFraming });

            var sources = new List<KeyValuePair<Document, Transform>>();
            sources.Add(new KeyValuePair<Document, Transform>(doc, Transform.Identity));
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>())
            {
                var ldoc = link.GetLinkDocument();
                if (ldoc != null) sources.Add(new KeyValuePair<Document, Transform>(ldoc, link.GetTotalTransform()));
            }

            foreach (var src in sources)
            {
                var elements = Mep.MainModel(new FilteredElementCollector(src.Key).WherePasses(filter)
                    .WhereElementIsNotElementType());
                foreach (var e in elements)
                {
                    var box = e.get_BoundingBox(null);
                    if (box == null || Mep.IsDemolished(e)) continue;
                    var b = SleevesEngine.Bounds(box, src.Value);
                    grid.Add(new Above
                    {
                        MinX = b.MinimumPoint.X, MaxX = b.MaximumPoint.X,
                        MinY = b.MinimumPoint.Y, MaxY = b.MaximumPoint.Y,
                        Bottom = b.MinimumPoint.Z, Top = b.MaximumPoint.Z,
                        Element = e, ToDoc = src.Value
                    });
                }
            }
            grid.Sort();
            return grid;
        }

        // --- The hanger itself --------------------------------------------------

        // A DirectShape of two rods either side holding a cross bar at the run's
        // height: a hanger visible and namable without the family being loaded.
        static ElementId PlaceShape(Document doc, SupportRow row)
        {
            // The bar is 100 mm wider than the insulated run and hangs 10 mm below its underside.
            // Both rods sit 15 mm in from the bar ends on the horizontal axis across the run. Each
            // rod's length is the run height plus the bar height plus the rod, so measured up from
            // the bar it ends at the structure underside.
            double width = row.Width + Mep.Ft(100);                 // a little wider than the run
            double barDepth = Mep.Ft(40), barHigh = Mep.Ft(10), rod = Mep.Ft(5);
            var along = XYZ.BasisZ.CrossProduct(row.Direction).Normalize();
            var top = row.At - XYZ.BasisZ * (row.Height / 2 + barHigh);

            var parts = new List<GeometryObject>();
            parts.Add(Mep.Box(top, XYZ.BasisZ, along, row.Direction, width, barDepth, barHigh));
            parts.Add(Mep.Cylinder(top + along * (width / 2 - Mep.Ft(15)), XYZ.BasisZ, rod,
                row.Height + barHigh + row.Rod));
            parts.Add(Mep.Cylinder(top - along * (width / 2 - Mep.Ft(15)), XYZ.BasisZ, rod,
                row.Height + barHigh + row.Rod));

            // ApplicationId and ApplicationDataId store AppId and the row key. OldSupports reads
            // these to recognise the shape and to match it again on the next Find.
            var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = AppId;
            ds.ApplicationDataId = row.Key;
            ds.SetShape(parts);
            SleevesEngine.SetName(ds, ShapeName);
            SleevesEngine.Set(ds, BuiltInParameter.ALL_MODEL_MARK, row.Mark);
            // The comment ends with "rod N mm", which Existing parses back for the schedule.
            SleevesEngine.Set(ds, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                FamilyComment + " for " + row.Service + " " + row.Size + " [" + row.HostId + "], rod "
                + Mep.Num(row.RodMm, 0) + " mm");
            return ds.Id;
        }

        // A family instance at the underside of the run, turned along it, with
        // its length parameter set to the rod plus the run height when it has one.
        static ElementId PlaceFamily(Document doc, FamilySymbol family, SupportRow row, ref bool rodSet)
        {
            // Placed at the underside of the insulated run on the row's level, which must be
            // non-null, so Find's check that levels exist is required for families. The height
            // above the level is then set through the free host offset or the elevation parameter.
            // When neither can be written, the instance is regenerated and moved vertically by the
            // difference.
            var at = row.At - XYZ.BasisZ * (row.Height / 2);
            var level = row.LevelElement;
            var fi = doc.Create.NewFamilyInstance(at, family, level, StructuralType.NonStructural);

            double z = at.Z - level.ProjectElevation;
            var height = fi.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
            if (height == null || height.IsReadOnly)
                height = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
            if (height != null && !height.IsReadOnly && height.StorageType == StorageType.Double)
                height.Set(z);
            else
            {
                doc.Regenerate();
                var point = fi.Location as LocationPoint;
                if (point != null && Math.Abs(point.Point.Z - at.Z) > 0.0001)
                    ElementTransformUtils.MoveElement(doc, fi.Id, XYZ.BasisZ * (at.Z - point.Point.Z));
            }
            // Turns about the vertical axis through the insertion point. A run along +Y gives
            // atan2(1, 0), a quarter turn.
            var rot = Math.Atan2(row.Direction.Y, row.Direction.X);
            if (Math.Abs(rot) > 1e-6)
                ElementTransformUtils.RotateElement(doc, fi.Id,
                    Line.CreateBound(at, at + XYZ.BasisZ), rot);

            // The first of these names that is a writable length parameter gets the rod plus the
            // run height, matching the rod length of the built-in hanger.
            foreach (string name in new[] { "Rod Length", "Hanger Length", "Length" })
            {
                var p = fi.LookupParameter(name);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                {
                    p.Set(row.Rod + row.Height);
                    rodSet = true;
                    break;
                }
            }
            SleevesEngine.Set(fi, BuiltInParameter.ALL_MODEL_MARK, row.Mark);
            // The key follows FamilyComment after one space, and FamilyKey depends on that layout
            // to find the key again.
            SleevesEngine.Set(fi, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                FamilyComment + " " + row.Key + ", rod " + Mep.Num(row.RodMm, 0) + " mm");
            return fi.Id;
        }

        // --- Hangers already in the model -------------------------------------

        // The run key written after the comment prefix of a family hanger, or ""
        static string FamilyKey(string comment)
        {
            // Example: the prefix followed by " 12345|2, rod 850 mm" leaves "12345|2, rod 850 mm"
            // once the prefix is cut off. Cutting at the first comma or space gives "12345|2". The
            // key is kept only if MepIdOf reads a non-negative id from it.
            if (comment == null || comment.Length <= FamilyComment.Length) return "";
            string rest = comment.Substring(FamilyComment.Length).Trim();
            int end = rest.IndexOfAny(new[] { ',', ' ' });
            string key = end < 0 ? rest : rest.Substring(0, end);
            return SleevesEngine.MepIdOf(key) < 0 ? "" : key;
        }

        /// <summary>
        /// Filters on the same three categories as IsSupportCategory, then keeps only instances
        /// whose comment carries a readable key.
        /// </summary>
        static IEnumerable<FamilyInstance> FamilySupports(Document doc)
        {
            var filter = new ElementMulticategoryFilter(new List<BuiltInCategory> {
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_DuctAccessory,
                BuiltInCategory.OST_GenericModel });
            return new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .WherePasses(filter).Cast<FamilyInstance>()
                .Where(IsFamilySupport);
        }

        static bool IsFamilySupport(FamilyInstance f)
        {
            string comment = f.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            return comment != null && comment.StartsWith(FamilyComment, StringComparison.Ordinal)
                && FamilyKey(comment).Length > 0;
        }

        /// <summary>
        /// Collects both kinds of earlier hanger: DirectShapes through AppId with the key from
        /// ApplicationDataId, and family instances through their comment. lastNumber is the highest
        /// trailing number of any mark, so marks "H-007" and "H-012" give 12. HostId is -1 or
        /// negative when the key holds no id.
        /// </summary>
        static List<Old> OldSupports(Document doc, out int lastNumber)
        {
            var list = new List<Old>();
            lastNumber = 0;
            foreach (var ds in new FilteredElementCollector(doc).OfClass(typeof(DirectShape))
                .Cast<DirectShape>())
            {
                if (ds.ApplicationId != AppId) continue;
                list.Add(new Old
                {
                    Id = ds.Id,
                    Key = ds.ApplicationDataId ?? "",
                    Mark = ds.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                    Locked = SleevesEngine.IsLocked(doc, ds)
                });
            }
            foreach (var fi in FamilySupports(doc))
            {
                list.Add(new Old
                {
                    Id = fi.Id,
                    Key = FamilyKey(fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()),
                    Mark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                    Locked = SleevesEngine.IsLocked(doc, fi)
                });
            }
            foreach (var o in list)
            {
                o.HostId = SleevesEngine.MepIdOf(o.Key);
                lastNumber = Math.Max(lastNumber, SleevesEngine.TrailingNumber(o.Mark));
            }
            return list;
        }

        /// <summary>
        /// Counts both kinds of hanger without checking whether their hosts still exist.
        /// </summary>
        public static int Count(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Count(d => d.ApplicationId == AppId)
                + FamilySupports(doc).Count();
        }

        /// <summary>
        /// doc.Delete needs an open transaction, so the caller must start one. Locked hangers are
        /// counted and left in place, and the return value is the number deleted.
        /// </summary>
        public static int DeleteAll(Document doc, out int locked)
        {
            int last;
            var old = OldSupports(doc, out last);
            locked = old.Count(o => o.Locked);
            var ids = old.Where(o => !o.Locked).Select(o => o.Id).ToList();
            if (ids.Count > 0) doc.Delete(ids);
            return ids.Count;
        }

        /// <summary>
        /// Builds schedule rows from the hangers already in the model, with the host details when
        /// the key's element is still an MEPCurve. The level comes from a family instance's own
        /// level, otherwise from the level below the bottom of its bounding box. Rows are sorted by
        /// mark, ignoring case.
        /// </summary>
        public static List<SupportRow> Existing(Document doc)
        {
            var rows = new List<SupportRow>();
            var levels = SleevesEngine.Levels(doc);
            var elements = new List<Element>();
            elements.AddRange(new FilteredElementCollector(doc).OfClass(typeof(DirectShape))
                .Cast<DirectShape>().Where(d => d.ApplicationId == AppId));
            elements.AddRange(FamilySupports(doc));

            foreach (var e in elements)
            {
                string comment = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                var ds = e as DirectShape;
                string key = ds == null ? FamilyKey(comment) : ds.ApplicationDataId ?? "";
                var row = new SupportRow
                {
                    Id = e.Id,
                    Key = key,
                    Create = false,
                    Mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                    Status = "In the model" + (e is FamilyInstance ? " (family)" : "")
                };

                // The rod length is written at the end of the comment
                int rodAt = comment.LastIndexOf("rod ", StringComparison.Ordinal);
                // The last "rod " in the comment is read up to the next space, so "..., rod 850
                // mm" gives 850. If it does not parse, RodMm keeps its default.
                if (rodAt >= 0)
                {
                    string rest = comment.Substring(rodAt + 4);
                    int space = rest.IndexOf(' ');
                    double mm;
                    if (double.TryParse(space < 0 ? rest : rest.Substring(0, space),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out mm))
                        row.RodMm = mm;
                }

                long hostId = SleevesEngine.MepIdOf(key);
                var host = hostId >= 0 ? doc.GetElement(new ElementId(hostId)) as MEPCurve : null;
                if (host != null)
                {
                    row.HostId = host.Id;
                    row.Service = SleevesEngine.ServiceOf(host);
                    row.System = SleevesEngine.SystemOf(host);
                    row.Size = Mep.SizeText(host);
                }
                else
                {
                    row.Service = "";
                    row.System = "(run deleted)";
                    row.Size = "";
                }

                row.Level = "";
                var box = e.get_BoundingBox(null);
                Level level = null;
                // DirectShapes have no level of their own, so they fall through to the level below
                // their bounding box.
                if (e is FamilyInstance && e.LevelId != ElementId.InvalidElementId)
                    level = doc.GetElement(e.LevelId) as Level;
                if (level != null)
                    row.Level = level.Name;
                else if (box != null && levels.Count > 0)
                    row.Level = SleevesEngine.LevelBelow(levels, box.Min.Z).Name;
                rows.Add(row);
            }
            return rows.OrderBy(r => r.Mark, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // --- The schedule ------------------------------------------------------

        public static void Export(string path, List<SupportRow> rows, string project)
        {
            // The Hangers sheet has one line per row, and the hanger id is blank for rows not yet
            // placed.
            var hangers = new Xlsx.Sheet();
            hangers.Name = "Hangers";
            hangers.Header.AddRange(new[] { "Mark", "Level", "Service", "System", "Run size",
                "Rod length (mm)", "Status", "Run Id", "Hanger Id" });
            foreach (var r in rows)
                hangers.Rows.Add(new object[] { r.Mark, r.Level, r.Service, r.System, r.Size, r.RodMm,
                    r.Status, r.RunId,
                    r.Id == null || r.Id == ElementId.InvalidElementId ? "" : r.Id.ToString() });

            var summary = new Xlsx.Sheet();
            summary.Name = "Summary";
            summary.Header.AddRange(new[] { "Level", "Service", "Run size", "Hangers", "Total rod length (m)" });
            // Rows are grouped by level, service and size. Rod lengths are summed and shown in
            // metres to two decimals, so 850, 900 and 1000 mm give 2.75.
            foreach (var g in rows.GroupBy(r => new { r.Level, r.Service, r.Size })
                .OrderBy(x => x.Key.Level).ThenBy(x => x.Key.Service).ThenBy(x => x.Key.Size))
                summary.Rows.Add(new object[] { g.Key.Level, g.Key.Service, g.Key.Size, g.Count(),
                    Math.Round(g.Sum(r => r.RodMm) / 1000, 2) });

            var notes = new Xlsx.Sheet();
            notes.Name = "Notes";
            notes.Header.Add("Note");
            notes.Rows.Add(new object[] { "Project: " + project });
            // The export time is local time formatted with the invariant culture.
            notes.Rows.Add(new object[] { "Exported "
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " by AT Tools 1.5.1" });
            notes.Rows.Add(new object[] { "Rod length = top of the run (insulation included) up to the underside "
                + "of the slab, roof or beam above. The built-in hanger has two rods of this length plus "
                + "the height of the run." });
            notes.Rows.Add(new object[] { "A status that says no structure found means the rod length is "
                + "nominal (500 mm), not measured." });
            Xlsx.Write(path, new List<Xlsx.Sheet> { hangers, summary, notes });
        }

        // --- Helper types -------------------------------------------------------

        class Above
        {
            /// <summary>
            /// Box extents in this document's coordinates, in feet; Bottom and Top are its lowest
            /// and highest Z.
            /// </summary>
            public double MinX, MaxX, MinY, MaxY, Bottom, Top;
            public Element Element;
            public Transform ToDoc;                 // link to this document

            /// <summary>
            /// The solids are built lazily on first use. _failed records a geometry failure so that
            /// it is not retried for every hanger.
            /// </summary>
            List<Solid> _solids;
            bool _failed;

            // The lowest underside of the element above (feet, project coordinates)
            // hit by the upward segment from the given point.
            public double UndersideAbove(XYZ from, double limitZ, Options options,
                SolidCurveIntersectionOptions inside)
            {
                // The upward segment stops at the element's top plus 0.01 ft. A gap under 0.01 ft
                // gives NaN, meaning no hit.
                var ceiling = Math.Min(limitZ, Top + 0.01);        // nothing can be above its top
                if (ceiling - from.Z < 0.01) return double.NaN;

                if (_solids == null && !_failed)
                {
                    try { _solids = SleevesEngine.Solids(Element.get_Geometry(options), ToDoc); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { _failed = true; }
                }
                // Without solids the box bottom stands in, and only when it lies above the point.
                if (_failed || _solids == null) return Bottom > from.Z ? Bottom : double.NaN;

                var line = Line.CreateBound(from, new XYZ(from.X, from.Y, ceiling));
                double hit = double.NaN;
                foreach (var solid in _solids)
                {
                    SolidCurveIntersection inter;
                    try { inter = solid.IntersectWithCurve(line, inside); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }
                    for (int i = 0; i < inter.SegmentCount; i++)
                    {
                        var seg = inter.GetCurveSegment(i);
                        // Each inside segment starts at its lower end, so the smallest lower end
                        // over all solids is the first underside hit. NaN means the segment never
                        // passed through the element.
                        double z = Math.Min(seg.GetEndPoint(0).Z, seg.GetEndPoint(1).Z);
                        if (double.IsNaN(hit) || z < hit) hit = z;
                    }
                }
                return hit;
            }
        }

        // Structure indexed by 2 m squares, each cell sorted by its underside, so
        // a hanger only looks where the structure is, and asks the cheap box first.
        class AboveGrid
        {
            /// <summary>
            /// Cells are 2 m squares, and each holds every element whose box overlaps it.
            /// </summary>
            readonly Dictionary<long, List<Above>> _cells = new Dictionary<long, List<Above>>();
            readonly Options _options = new Options { ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Medium };
            readonly SolidCurveIntersectionOptions _inside = new SolidCurveIntersectionOptions
                { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            public int Count;
            static readonly double Cell = Mep.Ft(2000);

            /// <summary>
            /// i fills the high 32 bits. j is cast to uint so that a negative j sets only the low
            /// bits, keeping keys such as (1, -1) and (-1, 1) apart.
            /// </summary>
            static long Key(int i, int j) { return ((long)i << 32) ^ (uint)j; }

            /// <summary>
            /// Count counts elements, not cell entries, so a slab spanning nine cells adds one.
            /// </summary>
            public void Add(Above a)
            {
                Count++;
                int i0 = (int)Math.Floor(a.MinX / Cell), i1 = (int)Math.Floor(a.MaxX / Cell);
                int j0 = (int)Math.Floor(a.MinY / Cell), j1 = (int)Math.Floor(a.MaxY / Cell);
                for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                {
                    List<Above> list;
                    var k = Key(i, j);
                    if (!_cells.TryGetValue(k, out list))
                        _cells[k] = list = new List<Above>();
                    list.Add(a);
                }
            }

            /// <summary>
            /// Must be called after the last Add and before RodTo, whose early exits assume each
            /// list is in ascending order of Bottom.
            /// </summary>
            public void Sort()
            {
                foreach (var list in _cells.Values)
                    list.Sort((x, y) => x.Bottom.CompareTo(y.Bottom));
            }

            // The rod length for a hanger at this point: from the top of the run up
            // to the nearest structure underside above, or double.MaxValue if there
            // is none within 'search'.
            public double RodTo(XYZ top, double search)
            {
                // Only the point's own cell is searched. That is enough because Add puts each
                // element into every cell its box touches.
                double best = double.MaxValue;
                List<Above> list;
                if (!_cells.TryGetValue(Key((int)Math.Floor(top.X / Cell),
                    (int)Math.Floor(top.Y / Cell)), out list)) return best;

                foreach (var a in list)
                {
                    // A hit can be no closer than max(0, Bottom - z), so once Bottom - z reaches
                    // the best found so far, no later element in the ascending list can improve on
                    // it.
                    if (a.Bottom - top.Z >= best) break;        // sorted ascending
                    if (a.Bottom - top.Z > search) break;       // nothing further can be closer
                    if (top.X < a.MinX || top.X > a.MaxX || top.Y < a.MinY || top.Y > a.MaxY) continue;
                    if (a.Top <= top.Z + 0.01) continue;        // nothing above this point
                    var under = a.UndersideAbove(top, top.Z + search, _options, _inside);
                    // A negative distance means the point is inside the solid, and it is clamped
                    // to zero, which Find treats as touching the structure.
                    if (!double.IsNaN(under)) best = Math.Min(best, Math.Max(0, under - top.Z));
                }
                return best;
            }
        }

        class Run
        {
            public XYZ Start;
            public XYZ End;
            public XYZ Direction;
            public List<MEPCurve> Segments = new List<MEPCurve>();

            public double Length
            {
                // The straight distance between the outer tips, which includes any fittings along
                // the way.
                get { return Start.DistanceTo(End); }
            }

            // The segment at distance t along the run. Where t falls in a gap
            // between segments (a fitting), t is moved onto the nearest segment,
            // a little in from its end.
            public MEPCurve At(ref double t)
            {
                // Projects each segment onto the run axis and picks the one with the smallest
                // distance outside its interval; on a tie the first one wins. A t in a gap is
                // clamped into that segment, at most 100 mm or half its length in from the end.
                // Example: a segment from 2.0 to 4.0 m and t = 4.05 gives t = 3.9.
                MEPCurve best = null;
                double gap = double.MaxValue, from = 0, to = 0;
                foreach (var seg in Segments)
                {
                    var line = Mep.LineOf(seg);
                    double a = (line.GetEndPoint(0) - Start).DotProduct(Direction);
                    double b = (line.GetEndPoint(1) - Start).DotProduct(Direction);
                    double lo = Math.Min(a, b), hi = Math.Max(a, b);
                    double off = Math.Max(0, Math.Max(lo - t, t - hi));
                    if (off < gap)
                    {
                        gap = off;
                        best = seg;
                        from = lo;
                        to = hi;
                    }
                }
                if (gap > 0)
                {
                    double margin = Math.Min(Mep.Ft(100), (to - from) / 2);
                    t = Math.Min(Math.Max(t, from + margin), to - margin);
                }
                return best;
            }
        }

        class Old
        {
            public ElementId Id;
            public string Key;
            public string Mark;
            public bool Locked;
            /// <summary>
            /// Stays -1 until OldSupports reads an id from the key.
            /// </summary>
            public long HostId = -1;
        }
    }
}
