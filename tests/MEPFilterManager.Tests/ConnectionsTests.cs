/*
 * Tests ConnectivityChecker.Run, which scans pipes, ducts and families and returns IssueRow
 * findings, and ConnectivityFixer, which acts on them: Fix joins, extends or adds fittings, Accept
 * marks virtual connections, and the system calls list, rename and change members. Each test
 * builds its geometry in the fresh document of its own instance. The constructor adds four system
 * types, pipe fitting symbols for the elbow, union, transition and tee the fixer reports joining
 * with, and a cap symbol for the Cap helper. Sizes are written in millimetres and converted to
 * feet by Mm. Most tests run the check, look at kind and Fixable, call Fix, then run again to see
 * the finding gone.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.StandIn;
using Xunit;

namespace MEPFilterManager.Tests
{
    // Check Connections: ConnectivityChecker finds, ConnectivityFixer changes (the host's engine calls).
    public class ConnectionsTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so no test sees another test's elements.
        /// </summary>
        readonly Document doc = ModelBuilder.NewDocument();
        readonly MEPSystemType cw, hw, sa, ra;
        readonly FamilySymbol cap;

        public ConnectionsTests()
        {
            cw = ModelBuilder.SystemType(doc, "Domestic Cold Water", MEPSystemClassification.DomesticColdWater);
            hw = ModelBuilder.SystemType(doc, "Domestic Hot Water", MEPSystemClassification.DomesticHotWater);
            sa = ModelBuilder.SystemType(doc, "Supply Air", MEPSystemClassification.SupplyAir);
            ra = ModelBuilder.SystemType(doc, "Return Air", MEPSystemClassification.ReturnAir);
            foreach (string kind in new[] { "Elbow", "Union", "Transition", "Tee" })
                ModelBuilder.Symbol(doc, BuiltInCategory.OST_PipeFitting, "Pipe " + kind, "Standard");
            cap = ModelBuilder.Symbol(doc, BuiltInCategory.OST_PipeCapsOrStubs, "Cap", "Standard");
        }

        /// <summary>
        /// 304.8 mm is one foot; Mm(1000, 0) is about (3.2808, 0, 0). Z defaults to 0, so pipes
        /// built with P lie at floor level.
        /// </summary>
        static XYZ Mm(double x, double y, double z = 0) => new XYZ(x / 304.8, y / 304.8, z / 304.8);

        /// <summary>
        /// A null type gives a pipe with no system type, which the check reports as NoSystem. The
        /// diameter defaults to 50 mm.
        /// </summary>
        Pipe P(double x0, double y0, double x1, double y1, MEPSystemType type = null, double dia = 50) =>
            ModelBuilder.Pipe(doc, Mm(x0, y0), Mm(x1, y1), dia / 304.8, type);

        /// <summary>
        /// Connector by position in the manager's list. For a pipe the tests treat 0 as the start
        /// and 1 as the end; Fix moves End(a, 1) from 1000 to 1050 mm.
        /// </summary>
        static Connector End(Element e, int index) => ConnectivityFixer.Manager(e).Connectors.ElementAt(index);

        // A family with one connector at its point, facing `dir`.
        FamilyInstance Family(BuiltInCategory category, string family, XYZ at, XYZ dir, Domain domain,
                              MEPSystemClassification system = MEPSystemClassification.DomesticColdWater)
        {
            FamilyInstance fi = ModelBuilder.Instance(doc, ModelBuilder.Symbol(doc, category, family, "Standard"), at);
            // A single connector at the instance origin with radius 0.1 ft, so an unconnected
            // family has one open connector to report.
            ModelBuilder.AddConnector(fi, XYZ.Zero, dir, domain, 0.1, system);
            return fi;
        }

        /// <summary>
        /// Closes one end of a run with a cap facing back along it, at the same size, so only the
        /// ends under test stay open.
        /// </summary>
        void Cap(MEPCurve run, int index)
        {
            Connector c = End(run, index);
            FamilyInstance fi = ModelBuilder.Instance(doc, cap, c.Origin);
            // BasisZ of the run's connector points outwards; negating it makes the cap's connector
            // face the run so the two can be joined.
            ModelBuilder.Connect(ModelBuilder.AddConnector(fi, XYZ.Zero, c.CoordinateSystem.BasisZ.Negate(), Domain.DomainPiping, c.Radius,
                                                     MEPSystemClassification.DomesticColdWater), c);
        }

        /// <summary>
        /// Checks the whole model with no view or selection. openAir defaults to no names.
        /// </summary>
        List<IssueRow> Run(IList<string> openAir = null) =>
            ConnectivityChecker.Run(doc, null, true, null, openAir ?? new List<string>(), out _, out _, out _);

        /// <summary>
        /// Sorted so that the order the checker emits rows in does not matter.
        /// </summary>
        static string[] Kinds(IEnumerable<IssueRow> rows) => rows.Select(r => r.Kind).OrderBy(k => k).ToArray();

        /// <summary>
        /// Single fails unless exactly one row lists the element.
        /// </summary>
        static IssueRow Of(List<IssueRow> rows, Element e) => rows.Single(r => r.Ids.Contains(e.Id));

        [Fact]
        public void LoneRunIsOneOpenEnd()
        {
            Pipe p = P(0, 0, 3000, 0, cw);

            List<IssueRow> rows = ConnectivityChecker.Run(doc, null, true, null, new List<string>(), out string scope, out int count, out _);

            Assert.Equal(new[] { ConnectivityKind.OpenEnd }, Kinds(rows));
            IssueRow r = rows[0];
            // An open end has severity 2 shown as "Fix" and cannot be fixed automatically.
            Assert.Equal((2, "Fix", "No", "Domestic Cold Water"), (r.Severity, r.SeverityText, r.Auto, r.System));
            Assert.Equal(new[] { p.Id }, r.Ids);
            // Both open ends of the pipe are reported in one row whose detail starts with the
            // count.
            Assert.StartsWith("2 ends", r.Detail);
            // The scope text describes what was checked and the count is the number of elements
            // checked: one pipe.
            Assert.Equal(("the whole model", 1), (scope, count));
        }

        [Fact]
        public void TouchingPairIsAutoConnectedAndRechecksClean()
        {
            // The pipes are 2 mm apart end to start. The outer ends are capped so the touching
            // pair is the only finding.
            Pipe a = P(0, 0, 1000, 0, cw), b = P(1002, 0, 2000, 0, cw);
            Cap(a, 0); Cap(b, 1);

            List<IssueRow> rows = Run();
            Assert.Equal(new[] { ConnectivityKind.Touching }, Kinds(rows));
            Assert.True(rows[0].Fixable);
            Assert.Equal(new[] { a.Id, b.Id }, rows[0].Ids);

            // log[0] is the summary "Auto-connect: fixed, then skipped", and each row gets a line
            // after it.
            List<string> log = ConnectivityFixer.Fix(doc, rows);
            Assert.StartsWith("Auto-connect: 1 fixed, 0", log[0]);
            Assert.Contains("joined with a union", log[1]);
            Assert.Empty(Run());
        }

        [Fact]
        public void SmallGapInLineIsClosedButOutOfLineIsNot()
        {
            // Both pairs have a 50 mm gap, but d sits 20 mm off c's line in Y, so only a and b can
            // be closed.
            Pipe a = P(0, 0, 1000, 0, cw), b = P(1050, 0, 2000, 0, cw);
            Pipe c = P(0, 1000, 1000, 1000, cw), d = P(1050, 1020, 2000, 1020, cw);

            List<IssueRow> rows = Run();
            IssueRow inLine = Of(rows, b), offset = Of(rows, d);
            Assert.Equal((ConnectivityKind.SmallGap, true), (inLine.Kind, inLine.Fixable));
            Assert.Equal((ConnectivityKind.SmallGap, false), (offset.Kind, offset.Fixable));
            Assert.Contains("out of line", offset.Detail);

            // Only the fixable row is passed, so the offset pair must stay as it is.
            List<string> log = ConnectivityFixer.Fix(doc, rows.Where(r => r.Fixable).ToList());
            Assert.StartsWith("Auto-connect: 1 fixed, 0", log[0]);
            // The gap is closed by extending a to b's start, from 1000 to 1050 mm, and then
            // connecting them.
            Assert.True(((LocationCurve)a.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(Mm(1050, 0)));
            Assert.True(End(a, 1).IsConnected && End(b, 0).IsConnected);
            Assert.False(End(c, 1).IsConnected);
        }

        [Fact]
        public void DifferentSystemTypesAreNeverPaired()
        {
            // The pipes touch but carry cold and hot water types, so each is reported as an open
            // end whose detail says why no pair was made.
            Pipe a = P(0, 0, 1000, 0, cw), b = P(1002, 0, 2000, 0, hw);

            List<IssueRow> rows = Run();
            Assert.Equal(new[] { ConnectivityKind.OpenEnd, ConnectivityKind.OpenEnd }, Kinds(rows));
            Assert.All(rows, r => Assert.Contains("not joined: different system types", r.Detail));

            // A Touching row built by hand is still refused, so Fix checks the system types itself
            // rather than relying on the row.
            List<string> log = ConnectivityFixer.Fix(doc, new List<IssueRow>
            {
                new IssueRow { Kind = ConnectivityKind.Touching, Ids = new List<ElementId> { a.Id, b.Id } }
            });
            Assert.StartsWith("Auto-connect: 0 fixed, 1", log[0]);
            Assert.Contains("different system types", log[1]);
            Assert.False(End(a, 1).IsConnected);
        }

        [Fact]
        public void MissingFittingIsAddedAsElbowTeeOrTransition()
        {
            // e1 ends at x = -300 and e2 starts at y = 300, each 300 mm short of the corner at the
            // origin.
            Pipe e1 = P(-1000, 0, -300, 0, cw), e2 = P(0, 300, 0, 1000, cw);                     // an L, 300 mm short of its corner
            // t1 and t2 stop 150 mm either side of x = 0 on y = 5000, and t3 comes down to 5150,
            // 150 mm above the joint.
            Pipe t1 = P(-1000, 5000, -150, 5000, cw), t2 = P(150, 5000, 1000, 5000, cw),
                 t3 = P(0, 6000, 0, 5150, cw);                                                    // a T with 150 mm gaps
            // In line and 2 mm apart but 50 and 80 mm across, so a transition is needed rather
            // than a union.
            Pipe r1 = P(0, 10000, 1000, 10000, cw, 50), r2 = P(1002, 10000, 2000, 10000, cw, 80); // in line, two sizes

            List<IssueRow> rows = Run().Where(r => r.Kind == ConnectivityKind.FittingMissing).ToList();
            // Filtered to FittingMissing because the open outer ends of these pipes are reported
            // too.
            Assert.Equal(3, rows.Count);
            Assert.All(rows, r => Assert.True(r.Fixable));
            Assert.Contains("elbow", Of(rows, e1).Detail);
            // The tee row lists all three pipes of the T.
            Assert.Equal(new[] { t1.Id, t2.Id, t3.Id }, Of(rows, t1).Ids.OrderBy(i => i));

            List<string> log = ConnectivityFixer.Fix(doc, rows);
            Assert.StartsWith("Auto-connect: 3 fixed, 0", log[0]);
            Assert.Contains(log, l => l.Contains("joined with an elbow"));
            Assert.Contains(log, l => l.Contains("joined with a tee"));
            Assert.Contains(log, l => l.Contains("joined with a transition"));

            // The collector's order is taken as creation order: the elbow first, then the tee.
            List<FamilyInstance> fittings = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeFitting)
                .WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
            // Every connector of the fitting reaches its pipe through AllRefs, so the elbow joins
            // e1 and e2.
            Assert.Equal(new[] { e1.Id, e2.Id }, fittings[0].MEPModel.ConnectorManager.Connectors.SelectMany(c => c.AllRefs).Select(c => c.Owner.Id));
            Assert.Equal(new[] { t1.Id, t2.Id, t3.Id }, fittings[1].MEPModel.ConnectorManager.Connectors.SelectMany(c => c.AllRefs).Select(c => c.Owner.Id).OrderBy(i => i));
            Assert.DoesNotContain(Run(), r => r.Kind == ConnectivityKind.FittingMissing);
        }

        [Fact]
        public void AirTerminalGoesOnTheNearestDuctOfItsSystemType()
        {
            // The supply duct is 500 mm above the diffuser. The return duct is nearer, about 283
            // mm centre to centre, but its type is Return Air, so the supply duct is chosen.
            Duct supply = ModelBuilder.RoundDuct(doc, Mm(-2000, 0, 3000), Mm(2000, 0, 3000), 300 / 304.8, sa);
            Duct ret = ModelBuilder.RoundDuct(doc, Mm(-2000, 200, 2700), Mm(2000, 200, 2700), 300 / 304.8, ra);  // nearer, of another type
            MEPSystem sys = ModelBuilder.System(doc, "SA-1", sa, supply);
            ModelBuilder.System(doc, "RA-1", ra, ret);
            FamilyInstance t = Family(BuiltInCategory.OST_DuctTerminal, "Supply Diffuser", Mm(0, 0, 2500), XYZ.BasisZ,
                                      Domain.DomainHvac, MEPSystemClassification.SupplyAir);
            // A fixture with a piping connector is also reported as not connected, but with no
            // automatic fix.
            FamilyInstance sink = Family(BuiltInCategory.OST_PlumbingFixtures, "Sink", Mm(0, 8000), XYZ.BasisZ, Domain.DomainPiping);

            List<IssueRow> rows = Run();
            Assert.Equal((ConnectivityKind.TerminalNotConnected, true), (Of(rows, t).Kind, Of(rows, t).Fixable));
            Assert.Equal((ConnectivityKind.TerminalNotConnected, false), (Of(rows, sink).Kind, Of(rows, sink).Fixable));

            List<string> log = ConnectivityFixer.Fix(doc, new List<IssueRow> { Of(rows, t) });
            // log[1] names the terminal and the duct it was put on.
            Assert.Equal("FIXED   [" + t.Id + "]: put on duct [" + supply.Id + "].", log[1]);
            Assert.Equal(supply.Id, End(t, 0).AllRefs.Single().Owner.Id);
            // Putting the terminal on the duct also makes it a member of that duct's system.
            Assert.Contains(t, sys.Elements);
            Assert.DoesNotContain(Run(), r => r.Ids.Contains(t.Id));
        }

        [Fact]
        public void OtherFindingsOfTheCheck()
        {
            // Both pipes are in CW-1 but 5000 mm apart, so the system is in two parts. Each pipe
            // also has open ends.
            Pipe a = P(0, 0, 1000, 0, cw), b = P(6000, 0, 7000, 0, cw);
            MEPSystem sys = ModelBuilder.System(doc, "CW-1", cw, a, b);
            // Capped at both ends, so its only finding is having no system.
            Pipe loose = P(0, 3000, 1000, 3000);                 // capped, but of no system
            Cap(loose, 0); Cap(loose, 1);
            // Its classification contains "return", one of the names passed as openAir below, so
            // it is reported as open to air at severity 0.
            Family(BuiltInCategory.OST_DuctTerminal, "Return Grille", Mm(0, 6000), XYZ.BasisZ, Domain.DomainHvac, MEPSystemClassification.ReturnAir);
            Family(BuiltInCategory.OST_MechanicalEquipment, "Pump", Mm(0, 9000), XYZ.BasisX, Domain.DomainPiping);
            FamilyInstance sink = Family(BuiltInCategory.OST_PlumbingFixtures, "Sink", Mm(0, 12000), XYZ.BasisX, Domain.DomainPiping);
            // A second connector on the sink, 100 mm off and facing -X, stays open while the first
            // is plugged below, giving a FixtureConnector finding.
            ModelBuilder.AddConnector(sink, Mm(0, 100), XYZ.BasisX.Negate(), Domain.DomainPiping, 0.1, MEPSystemClassification.DomesticColdWater);
            FamilyInstance plug = ModelBuilder.Instance(doc, cap, Mm(0, 12000));
            ModelBuilder.Connect(ModelBuilder.AddConnector(plug, XYZ.Zero, XYZ.BasisX.Negate(), Domain.DomainPiping, 0.1), End(sink, 0));

            List<IssueRow> rows = Run(new List<string> { "return" });

            // Expected kinds: the unconnected pump, the sink's open connector, the loose pipe, one
            // open-end row for each CW pipe, the grille, and the split system, whose kind text
            // carries the part count.
            Assert.Equal(new[] { ConnectivityKind.EquipmentConnector, ConnectivityKind.FixtureConnector, ConnectivityKind.NoSystem,
                                 ConnectivityKind.OpenEnd, ConnectivityKind.OpenEnd, ConnectivityKind.OpenToAir, "System in 2 parts" }, Kinds(rows));
            Assert.Equal(new[] { loose.Id }, rows.Single(r => r.Kind == ConnectivityKind.NoSystem).Ids);
            Assert.Equal(0, rows.Single(r => r.Kind == ConnectivityKind.OpenToAir).Severity);
            IssueRow split = rows.Single(r => r.Kind.StartsWith(ConnectivityKind.SystemInParts));
            // The split row names the system by IdText and lists one element id.
            Assert.Equal((sys.Id.ToString(), 1), (split.IdText, split.Ids.Count));
        }

        [Fact]
        public void ScopesAndTheWholeModelFallback()
        {
            // The pipes touch, and b is hidden in view V.
            Pipe a = P(0, 0, 1000, 0, cw), b = P(1002, 0, 2000, 0, cw);
            View3D view = ModelBuilder.ThreeD(doc, "V");
            ModelBuilder.SetState(view, "HiddenElements", new HashSet<ElementId> { b.Id });

            // Only a is in the selection, so its partner is not looked at and a's end shows as
            // open rather than Touching.
            List<IssueRow> rows = ConnectivityChecker.Run(doc, null, false, new List<ElementId> { a.Id }, new List<string>(), out string scope, out int count, out _);
            Assert.Equal(("the selection", 1), (scope, count));
            Assert.Equal(new[] { ConnectivityKind.OpenEnd }, Kinds(rows));

            // b is hidden in V, so one element is checked.
            ConnectivityChecker.Run(doc, view, false, null, new List<string>(), out scope, out count, out _);
            Assert.Equal(("view 'V'", 1), (scope, count));

            // With no view, no selection and whole set to false, the check falls back to the whole
            // model and adds a note saying so.
            rows = ConnectivityChecker.Run(doc, null, false, null, new List<string>(), out scope, out count, out List<string> notes);
            Assert.Equal(("the whole model", 2), (scope, count));
            Assert.Contains("cannot be checked on its own", notes[0]);
            Assert.Equal(new[] { ConnectivityKind.Touching }, Kinds(rows));
        }

        [Fact]
        public void PinnedElementIsNotAutoConnected()
        {
            Pipe a = P(0, 0, 1000, 0, cw), b = P(1002, 0, 2000, 0, cw);
            // Pinning b makes the pair unfixable, and the detail says which element is pinned.
            ModelBuilder.SetState(b, "Pinned", true);

            List<IssueRow> rows = Run();
            Assert.False(rows.Single().Fixable);
            Assert.Contains("is pinned", rows[0].Detail);

            List<string> log = ConnectivityFixer.Fix(doc, rows);
            Assert.StartsWith("Auto-connect: 0 fixed, 1", log[0]);
            // The skip line names both elements and then the pinned one.
            Assert.StartsWith("SKIPPED [" + a.Id + "] + [" + b.Id + "]: [" + b.Id + "] is pinned", log[1]);
            Assert.False(End(a, 1).IsConnected);
        }

        [Fact]
        public void AcceptedElementIsAVirtualConnectionUntilRemoved()
        {
            Pipe p = P(0, 0, 3000, 0, cw);

            // A marked element is reported as Virtual at severity 0 instead of OpenEnd.
            Assert.Equal("Marked 1 element(s) as virtually connected.", ConnectivityFixer.Accept(doc, new[] { p.Id }, true, null, "n")[0]);
            IssueRow r = Run().Single();
            Assert.Equal((ConnectivityKind.Virtual, 0), (r.Kind, r.Severity));

            Assert.Equal("Removed the virtual connection from 1 element(s).", ConnectivityFixer.Accept(doc, new[] { p.Id }, false, null, "")[0]);
            Assert.Equal(new[] { ConnectivityKind.OpenEnd }, Kinds(Run()));

            // A supply system with no members.
            MEPSystem sys = ModelBuilder.System(doc, "SA-1", sa);
            FamilyInstance t = Family(BuiltInCategory.OST_DuctTerminal, "Grille", Mm(0, 5000), XYZ.BasisZ, Domain.DomainHvac, MEPSystemClassification.SupplyAir);
            // Passing a system id also adds the accepted terminal to that system.
            Assert.Contains("1 added to the system", ConnectivityFixer.Accept(doc, new[] { t.Id }, true, sys.Id, "n")[0]);
            Assert.Equal(sys.Id, End(t, 0).MEPSystem.Id);
            Assert.Contains(t, sys.Elements);
        }

        [Fact]
        public void SystemsAreListedRenamedAndChangeMembers()
        {
            Pipe a = P(0, 0, 1000, 0, cw), b = P(1000, 0, 2000, 0, cw);
            FamilyInstance pump = Family(BuiltInCategory.OST_MechanicalEquipment, "Pump", Mm(0, 3000), XYZ.BasisX, Domain.DomainPiping);
            ModelBuilder.SetState(pump, "Name", "Pump 1");
            MEPSystem cwSys = ModelBuilder.System(doc, "CW-1", cw, a, b);
            // Setting the system's base equipment to the pump makes it the equipment shown and
            // adds it to the member count: two pipes plus the pump make 3.
            ModelBuilder.SetState(cwSys, "Base", pump.Id);
            MEPSystem saSys = ModelBuilder.System(doc, "SA-1", sa);
            FamilyInstance t = Family(BuiltInCategory.OST_DuctTerminal, "Grille", Mm(0, 5000), XYZ.BasisZ, Domain.DomainHvac, MEPSystemClassification.SupplyAir);

            List<SystemRow> rows = ConnectivityFixer.Systems(doc, new List<string>());
            Assert.Equal(new[] { "SA-1", "CW-1" }, rows.Select(r => r.Name));
            Assert.Equal(("Piping", "Domestic Cold Water", 3, "Pump 1", "CW-1"),
                         (rows[1].Domain, rows[1].SystemType, rows[1].Count, rows[1].Equipment, rows[1].Original));
            Assert.Equal(new[] { a.Id, b.Id, pump.Id }, ConnectivityFixer.SystemElements(doc, cwSys.Id).OrderBy(i => i));

            // A blank name is not applied, so only CW-1 is renamed and the count is 1.
            rows[0].Name = " ";
            rows[1].Name = "CW-2";
            Assert.StartsWith("Renamed 1 system(s).", ConnectivityFixer.Rename(doc, rows)[0]);
            Assert.Equal(("CW-2", "SA-1"), (cwSys.Name, saSys.Name));

            Assert.Equal("Added 1 element(s) to 'SA-1'.", ConnectivityFixer.Membership(doc, saSys.Id, new[] { t.Id }, true)[0]);
            Assert.Contains(t, saSys.Elements);
            Assert.Equal("Removed 1 element(s) from 'SA-1'.", ConnectivityFixer.Membership(doc, saSys.Id, new[] { t.Id }, false)[0]);
            Assert.DoesNotContain(t, saSys.Elements);
            // Neither id is removed. The pipe is skipped as a pipe or duct, and t as not a member
            // of CW-2.
            List<string> log = ConnectivityFixer.Membership(doc, cwSys.Id, new[] { a.Id, t.Id }, false);
            Assert.Equal("Removed 0 element(s) from 'CW-2'.", log[0]);
            Assert.Contains(log, l => l.StartsWith("1 pipe(s)/duct(s) skipped"));
            Assert.Contains(log, l => l.StartsWith("1 element(s) skipped: not a member"));
        }
    }
}
