/*
 * Tests that ClashEngine reads a Clash Detective XML report, matches its clash objects to elements
 * of the open document, keeps resolved flags and notes in a side file, sets a section box on a
 * clash and exports a workbook. Each test first calls Model, which sets the fields _duct, _pipe
 * and _far. Item reads those fields, so Report only makes sense after Model. Reports are written
 * into a temporary folder of this instance that Dispose removes. Clash points are given in feet
 * and written in metres, so boxes and points can be checked in feet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Xunit;

namespace MEPFilterManager.Tests
{
    // Navis Clashes: a Clash Detective XML report read, matched to the open model, its statuses kept, boxed and exported.
    public class ClashesTests : IDisposable
    {
        /// <summary>
        /// Feet in one metre, about 3.2808. M divides by it to turn feet into metres, and the
        /// section box checks use it as the one-metre margin.
        /// </summary>
        const double Metre = 1 / 0.3048;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own folder, which
        /// Dispose deletes recursively.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("clashes").FullName;
        /// <summary>
        /// Model sets these fields. Item reads their Id and Name to write clash objects that point
        /// at real elements.
        /// </summary>
        Element _duct, _pipe, _far;

        public void Dispose() => Directory.Delete(_dir, true);

        // A model with a duct along X at 10 ft, a pipe across it and a pipe far off.
        Document Model(string title)
        {
            // The title is what LoadInfo.ModelName reports and what the report's file names are
            // compared with: Model.nwc is ticked for "Model.rvt" but not for "Other.rvt".
            Document doc = ModelBuilder.NewDocument(title);
            ModelBuilder.ViewFamilyType(doc, ViewFamily.ThreeDimensional, "3D View");
            // The duct runs from x 0 to 20 ft at height 10 ft, 1 ft wide and 0.5 ft high.
            _duct = ModelBuilder.Duct(doc, new XYZ(0, 0, 10), new XYZ(20, 0, 10), 1, 0.5);
            // A 0.2 ft pipe along Y at x 10, so it crosses the duct at (10, 0, 10), the point
            // Clash1 uses.
            _pipe = ModelBuilder.Pipe(doc, new XYZ(10, -5, 10), new XYZ(10, 5, 10), 0.2);
            // At y 30 and z 0 this pipe is nowhere near the duct, so a clash of the two has no
            // overlap to box.
            _far = ModelBuilder.Pipe(doc, new XYZ(0, 30, 0), new XYZ(5, 30, 0), 0.2);
            return doc;
        }

        // A clash object as Navisworks writes it with Item Path and Element ID; file null leaves the item path out.
        static string Item(string file, Element e) =>
            "<clashobject><objectattribute><name>Element ID</name><value>" + e.Id.Value + "</value></objectattribute>"
            + (file == null ? "" : "<pathlink><node>File</node><node>" + file + "</node><node>Level 1</node></pathlink>")
            + "<smarttags><smarttag><name>Item Name</name><value>" + e.Name + "</value></smarttag></smarttags></clashobject>";

        // A clash result; the point is in feet and written in metres, as the report's units say.
        static string Clash(string name, string status, XYZ ft, string a, string b) =>
            "<clashresult name='" + name + "' guid='g-" + name + "' status='" + status.ToLower() + "' distance='-0.050'>"
            + "<resultstatus>" + status + "</resultstatus><clashpoint><pos3f x='" + M(ft.X) + "' y='" + M(ft.Y) + "' z='" + M(ft.Z) + "'/></clashpoint>"
            + "<gridlocation>A-1 : Level 1</gridlocation><clashobjects>" + a + b + "</clashobjects></clashresult>";

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark on any machine. For example, 10 ft gives
        /// 3.048.
        /// </summary>
        static string M(double ft) => (ft / Metre).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The total counts the strings passed in, so a clash group counts as one; "Ducts vs Pipes"
        /// in Report gets total 2.
        /// </summary>
        static string Test(string name, params string[] results) =>
            "<clashtest name='" + name + "' test_type='hard' status='ok'><summary total='" + results.Length + "'/><clashresults>"
            + string.Concat(results) + "</clashresults></clashtest>";

        /// <summary>
        /// Every call writes to the same path and overwrites the last report. The side file for
        /// statuses is this path plus ".lanmeto.json".
        /// </summary>
        string Write(params string[] tests)
        {
            string path = Path.Combine(_dir, "MEP vs STR.xml");
            File.WriteAllText(path, "<?xml version='1.0' encoding='UTF-8'?><exchange units='m' filename='Coordination.nwf'>"
                + "<batchtest name='Report Batch' units='m'><clashtests>" + string.Concat(tests) + "</clashtests></batchtest></exchange>");
            return path;
        }

        // c1 on both elements at the point; c2 (in a group) with its point far off; c3 the elements of Structure.nwc,
        // whose ids are those of this model's duct and far pipe.
        string Report() => Write(
            Test("Ducts vs Pipes",
                Clash("Clash1", "New", new XYZ(10, 0, 10), Item("Model.nwc", _duct), Item("Model.nwc", _pipe)),
                "<clashgroup name='Level 1' guid='g1' status='active'><clashresults>"
                + Clash("Clash2", "Active", new XYZ(300, 300, 300), Item("Model.nwc", _duct), Item("Model.nwc", _pipe))
                + "</clashresults></clashgroup>"),
            Test("Pipes vs Walls",
                Clash("Clash3", "Resolved", new XYZ(300, 300, 300), Item("Structure.nwc", _duct), Item("Structure.nwc", _far))));

        [Fact]
        public void LoadListsTheClashesAndFindsTheElementsOfTheFilesTickedAsThisModel()
        {
            Document doc = Model("Model.rvt");
            List<ClashRow> rows = ClashEngine.Load(doc, Report());

            // Rows come out in report order, and a clash inside a clash group is listed with the
            // rest.
            Assert.Equal(new[] { "Clash1", "Clash2", "Clash3" }, rows.Select(c => c.Name));
            ClashRow c1 = rows[0];
            // The report's distance of -0.050 m comes back as -50.0, which is millimetres. Group
            // is empty outside a clash group, and InModel is "Both" because both items were found.
            Assert.Equal(("Ducts vs Pipes", "", "New", -50.0, "A-1 : Level 1", "Both"), (c1.Test, c1.Group, c1.Status, c1.Distance, c1.GridLocation, c1.InModel));
            Assert.Equal(new[] { _duct.Id, _pipe.Id }, c1.Ids);
            Assert.StartsWith("Model.nwc: ", c1.ItemA);
            Assert.Contains("id " + _pipe.Id.Value, c1.ItemB);
            Assert.Equal("Level 1", rows[1].Group);
            // Clash3's items name Structure.nwc, which is not ticked, so no ids are looked up even
            // though its Element ID values exist in this model.
            Assert.Empty(rows[2].Ids);
            Assert.Equal("No", rows[2].InModel);

            ClashEngine.LoadInfo info = ClashEngine.LastLoad;
            // Model.nwc has four items (two each in Clash1 and Clash2) and Structure.nwc has two.
            // Only the first matches the document title apart from the extension.
            Assert.Equal(new[] { ("Model.nwc", 4, true), ("Structure.nwc", 2, false) }, info.Sources.Select(s => (s.File, s.Items, s.ThisModel)));
            Assert.Equal(new[] { "Structure.nwc" }, info.OtherModels);
            Assert.False(info.NoModelNames);

            // ticking another file as this model looks its ids up in the open model
            int changed = 0;
            // Changed is invoked when ThisModel is set, so the count shows exactly one
            // notification.
            info.Sources[1].Changed = () => changed++;
            info.Sources[1].ThisModel = true;
            // Resolve rereads the ids for the current ticks, so Clash3 now finds the duct and the
            // far pipe.
            ClashEngine.Resolve(doc, rows, info);
            Assert.Equal(1, changed);
            Assert.Equal(new[] { _duct.Id, _far.Id }, rows[2].Ids);
            Assert.Empty(info.OtherModels);
        }

        [Fact]
        public void AReportOfAnotherModelFindsNothingAndAReportWithoutFileNamesIsLookedUpUnchecked()
        {
            Document doc = Model("Other.rvt");
            List<ClashRow> rows = ClashEngine.Load(doc, Report());
            Assert.All(rows, c => Assert.Empty(c.Ids));
            Assert.DoesNotContain(ClashEngine.LastLoad.Sources, s => s.ThisModel);
            Assert.Equal(new[] { "Model.nwc", "Structure.nwc" }, ClashEngine.LastLoad.OtherModels);
            // All items of a report about another model stay unresolved, and both files are listed
            // as other models.
            Assert.Equal("Other.rvt", ClashEngine.LastLoad.ModelName);

            // Without pathlink nodes there are no file names, so no sources are listed and the ids
            // are looked up in the open model directly.
            rows = ClashEngine.Load(doc, Write(Test("T", Clash("C", "New", XYZ.Zero, Item(null, _duct), Item(null, _pipe)))));
            Assert.True(ClashEngine.LastLoad.NoModelNames);
            Assert.Empty(ClashEngine.LastLoad.Sources);
            Assert.Equal(new[] { _duct.Id, _pipe.Id }, rows[0].Ids);
        }

        [Fact]
        public void SummaryCountsEachTestByNavisworksStatusAndByThisTool()
        {
            Document doc = Model("Model.rvt");
            List<ClashRow> rows = ClashEngine.Load(doc, Report());
            // Clash2 is marked done by this tool while its Navisworks status stays Active.
            rows[1].Resolved = true;

            var summary = ClashEngine.Summary(rows).Select(t => (t.Test, t.Total, t.New, t.Active, t.Reviewed, t.Approved, t.Resolved, t.InModel, t.Done));
            // "Ducts vs Pipes": total 2, New 1 (Clash1), Active 1 (Clash2), InModel 2, Done 1
            // (Clash2 marked above). "Pipes vs Walls": Resolved 1 from the report, but InModel 0
            // and Done 0, since Clash3 has no ids and was not marked here.
            Assert.Equal(new[] { ("Ducts vs Pipes", 2, 1, 1, 0, 0, 0, 2, 1), ("Pipes vs Walls", 1, 0, 0, 0, 0, 1, 0, 0) }, summary);
        }

        [Fact]
        public void ResolvedAndNotesSurviveAReloadAndADamagedStatusFileIsOverwrittenOnlyWhenForced()
        {
            Document doc = Model("Model.rvt");
            string report = Report();
            string xml = File.ReadAllText(report);
            List<ClashRow> rows = ClashEngine.Load(doc, report);
            // The signature covers the resolved flags and notes, so editing either changes it.
            string before = ClashEngine.StateSignature(rows);
            rows[0].Resolved = true;
            rows[2].Note = "Wall moved";
            Assert.NotEqual(before, ClashEngine.StateSignature(rows));
            // The state goes to the side file and the report XML is not touched, as the check on
            // xml below confirms.
            ClashEngine.SaveState(report, rows);

            List<ClashRow> again = ClashEngine.Load(doc, report);
            Assert.Equal(new[] { true, false, false }, again.Select(c => c.Resolved));
            Assert.Equal("Wall moved", again[2].Note);
            Assert.Equal(ClashEngine.StateSignature(rows), ClashEngine.StateSignature(again));
            Assert.Equal(xml, File.ReadAllText(report));
            Assert.True(File.Exists(report + ".lanmeto.json"));

            // A side file that is not valid JSON makes Load flag StateLoadFailed and start with no
            // resolved rows.
            File.WriteAllText(report + ".lanmeto.json", "{ damaged");
            again = ClashEngine.Load(doc, report);
            Assert.True(ClashEngine.LastLoad.StateLoadFailed);
            Assert.DoesNotContain(again, c => c.Resolved);
            // After a failed load, SaveState throws and leaves the damaged file as it is. Only the
            // force argument overwrites it.
            Assert.Throws<System.InvalidOperationException>(() => ClashEngine.SaveState(report, rows));
            Assert.Equal("{ damaged", File.ReadAllText(report + ".lanmeto.json"));
            ClashEngine.SaveState(report, rows, true);
            Assert.True(ClashEngine.Load(doc, report)[0].Resolved);
        }

        [Fact]
        public void SectionBoxBoxesTheClashPointElseTheOverlapElseTheElementsWithAMetreAround()
        {
            Document doc = Model("Model.rvt");
            List<ClashRow> rows = ClashEngine.Load(doc, Report());
            XYZ m = new XYZ(Metre, Metre, Metre);

            // Clash3 has no ids yet, so no box is made, no "AT Clash" view is created and null
            // comes back.
            Assert.Null(ClashEngine.SectionBox(doc, new List<ClashRow> { rows[2] }, out _, false));
            Assert.DoesNotContain(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View>(), v => v.Name == "AT Clash");

            View3D view = ClashEngine.SectionBox(doc, new List<ClashRow> { rows[0] }, out List<ElementId> shown, false);
            Assert.Equal("AT Clash", view.Name);
            Assert.True(view.IsSectionBoxActive);
            Assert.Equal(new[] { _duct.Id, _pipe.Id }, shown);
            // The clash point (10, 0, 10) lies on both elements, so the box is that point plus and
            // minus one metre on each axis.
            AssertBox(view, new XYZ(10, 0, 10) - m, new XYZ(10, 0, 10) + m);

            // the point is off the elements: where duct and pipe overlap
            Assert.Same(view, ClashEngine.SectionBox(doc, new List<ClashRow> { rows[1] }, out _, false));
            AssertBox(view, new XYZ(9.9, -0.5, 9.9) - m, new XYZ(10.1, 0.5, 10.1) + m);

            // duct and far pipe do not overlap: around both
            ClashEngine.LastLoad.Sources[1].ThisModel = true;
            ClashEngine.Resolve(doc, rows, ClashEngine.LastLoad);
            ClashEngine.SectionBox(doc, new List<ClashRow> { rows[2] }, out _, false);
            // Duct and far pipe do not overlap, so the box covers both. Min x -0.5 and y -0.5 come
            // from the duct, min z -0.1 from the far pipe at z 0, max x 20.5 and z 10.5 from the
            // duct, and max y 30.1 from the far pipe; each side then widens by one metre.
            AssertBox(view, new XYZ(-0.5, -0.5, -0.1) - m, new XYZ(20.5, 30.1, 10.5) + m);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View>(), v => v.Name == "AT Clash");
        }

        static void AssertBox(View3D view, XYZ min, XYZ max)
        {
            BoundingBoxXYZ box = view.GetSectionBox();
            // The tolerance is in feet, and the message shows the actual corners when the check
            // fails.
            Assert.True(box.Min.IsAlmostEqualTo(min, 1e-6) && box.Max.IsAlmostEqualTo(max, 1e-6), box.Min + " " + box.Max);
        }

        [Fact]
        public void ExportWritesTheClashesAndSummarySheets()
        {
            Document doc = Model("Model.rvt");
            List<ClashRow> rows = ClashEngine.Load(doc, Report());
            string path = Path.Combine(_dir, "clashes.xlsx");
            ClashEngine.Export(path, rows, ClashEngine.Summary(rows));

            using ZipArchive zip = ZipFile.OpenRead(path);
            // An xlsx file is a zip of XML parts; sheet1 holds the clashes and sheet2 the summary.
            string Part(string name) => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
            Assert.Contains("name=\"Clashes\"", Part("xl/workbook.xml"));
            Assert.Contains("name=\"Summary\"", Part("xl/workbook.xml"));
            Assert.Contains("Clash3", Part("xl/worksheets/sheet1.xml"));
            Assert.Contains("Pipes vs Walls", Part("xl/worksheets/sheet2.xml"));
        }

        /// <summary>
        /// The three cases are text that is not XML, XML without clash tests, and a unit the reader
        /// does not know. Each must raise InvalidDataException.
        /// </summary>
        [Theory]
        [InlineData("Clash1, New, -0.05")]
        [InlineData("<?xml version='1.0'?><exchange><selectionsets/></exchange>")]
        [InlineData("<exchange units='furlong'><batchtest><clashtests/></batchtest></exchange>")]
        public void AFileThatIsNotAClashReportIsRefused(string text)
        {
            string path = Path.Combine(_dir, "not a report.xml");
            File.WriteAllText(path, text);
            Assert.Throws<InvalidDataException>(() => ClashEngine.Load(Model("Model.rvt"), path));
        }
    }
}
