using System;

using System.Collections.Generic;

using System.Linq;

using System.Windows.Interop;

using Autodesk.Revit.DB;

using Autodesk.Revit.UI;



namespace MEPFilterManager

{

    public class RevitHost : IHost, IExternalEventHandler

    {

        private static RevitHost _current;

        private ExternalEvent _event;

        private MainWindow _window;

        private Document _doc;

        // Document held as key so switching back to the same project reuses the ticks.

        private readonly List<KeyValuePair<Document, Dictionary<ElementId, List<ElementId>>>> _checkColours

            = new List<KeyValuePair<Document, Dictionary<ElementId, List<ElementId>>>>();



        /// <summary>
        /// Returns the same tick dictionary each time for a given document, and callers change it
        /// in place. Closed documents are removed before the loop, so Equals is only called on live
        /// documents.
        /// </summary>
        private Dictionary<ElementId, List<ElementId>> ChecksFor(Document doc)

        {

            // Drop ticks for models that were closed, so the list cannot grow forever.

            _checkColours.RemoveAll(p => p.Key == null || !p.Key.IsValidObject);

            foreach (var pair in _checkColours) if (pair.Key.Equals(doc)) return pair.Value;

            var v = new Dictionary<ElementId, List<ElementId>>();

            _checkColours.Add(new KeyValuePair<Document, Dictionary<ElementId, List<ElementId>>>(doc, v));

            return v;

        }

        private readonly Queue<Action<UIApplication>> _queue = new Queue<Action<UIApplication>>();



        /// <summary>
        /// Only one window exists at a time. A second call just restores and focuses it. _current
        /// is set only after the views have loaded, so if loading throws, the next call builds a
        /// fresh host.
        /// </summary>
        public static void Show(UIApplication app)

        {

            if (_current != null)

            {

                if (_current._window.WindowState == System.Windows.WindowState.Minimized)

                    _current._window.WindowState = System.Windows.WindowState.Normal;

                _current._window.Activate();

                return;

            }

            var host = new RevitHost();

            host._event = ExternalEvent.Create(host);

            host._window = new MainWindow(host, ConfigStore.Load());

            // Makes Revit's main window the owner, so this window stays above Revit.
            new WindowInteropHelper(host._window).Owner = app.MainWindowHandle;



            var ui = app.ActiveUIDocument;

            host._window.SetCategoryLabels(CategoryLabels(ui.Document));

            host.LoadViews(ui.Document, ui.ActiveView, false);

            _current = host;

            host._window.Show();

        }



        /// <summary>
        /// When the view changes within the same project, only the highlighted view moves and the
        /// ticks stay. When the project changes, the list is rebuilt and the ticks are dropped.
        /// </summary>
        public static void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)

        {

            var host = _current;

            if (host == null) return;

            try

            {

                if (host.IsCurrentDocument(e.Document))

                    host._window.SetActiveView(e.CurrentActiveView == null ? null : e.CurrentActiveView.Name);

                else

                    host.LoadViews(e.Document, e.CurrentActiveView, false);

            }

            catch (Exception ex)

            {

                // The window may already be unusable, so a failure while logging is swallowed as
                // well.
                try { host._window.ShowLog("", new List<string> { "NOTE    The view list could not be updated (" + ex.Message + "). Press Refresh." }); }

                catch (Exception) { }

            }

        }



        private bool IsCurrentDocument(Document doc)

        {

            // IsValidObject is checked first because a closed model is not safe to compare.
            return _doc != null && _doc.IsValidObject && doc != null && _doc.Equals(doc);

        }



        /// <summary>Category names in this project, keyed by BuiltInCategory enum name.</summary>

        private static Dictionary<string, string> CategoryLabels(Document doc)

        {

            var labels = new Dictionary<string, string>();

            foreach (string enumName in Defaults.AllCategories)

            {

                BuiltInCategory bic;

                // Enum names this Revit version does not define are skipped.
                if (!Enum.TryParse(enumName, out bic)) continue;

                try

                {

                    var cat = Category.GetCategory(doc, bic);

                    // A category that throws or is missing gets no label.
                    if (cat != null) labels[enumName] = cat.Name;

                }

                catch (Exception) { }

            }

            return labels;

        }



        private void LoadViews(Document doc, View active, bool keepChecks)

        {

            // Set before the views are listed, so IsCurrentDocument matches this document even if
            // listing fails partway.
            _doc = doc;

            var items = new List<ViewItem>();

            foreach (var view in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())

            {
                // One corrupt element must not abort the whole refresh.

                bool allows;

                try { allows = view.AreGraphicsOverridesAllowed(); }

                catch { allows = false; }

                // Only views that accept graphics overrides are listed, since filters are applied
                // through overrides.
                if (allows) items.Add(new ViewItem { Id = view.Id, Name = view.Name, Kind = view.IsTemplate ? "View template" : KindLabel(view.ViewType) });
            }
            // Groups by kind first, then by name within each kind.
            items.Sort((a, b) =>
            {
                int byKind = string.Compare(a.Kind, b.Kind, StringComparison.CurrentCultureIgnoreCase);
                return byKind != 0 ? byKind
                    : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });

            _window.SetViews(items, doc.Title,
                active == null ? null : active.Name, keepChecks);

            var names = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))

                .Select(e => e.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

            _window.SetLinePatterns(names);

        }



        private static string KindLabel(ViewType type)

        {

            switch (type)

            {

                case ViewType.FloorPlan: return "Floor plan";

                case ViewType.CeilingPlan: return "Ceiling plan";

                case ViewType.EngineeringPlan: return "Structural plan";

                case ViewType.AreaPlan: return "Area plan";

                case ViewType.ThreeD: return "3D view";

                case ViewType.Section: return "Section";

                case ViewType.Elevation: return "Elevation";

                case ViewType.Detail: return "Detail";

                case ViewType.DraftingView: return "Drafting view";

                case ViewType.Legend: return "Legend";

                // Kinds not listed here show their enum name.
                default: return type.ToString();

            }

        }



        public void Run(RunRequest request)

        {

            Enqueue(app => _window.ShowLog("[" + request.Template.Name + "]", Execute(app, request)));

        }



        public void RefreshViews()

        {

            Enqueue(app =>

            {

                var ui = app.ActiveUIDocument;

                // Ticks are kept only when the same project is still active.
                if (ui != null) LoadViews(ui.Document, ui.ActiveView, IsCurrentDocument(ui.Document));

            });

        }



        public void ScanSystems()

        {

            Enqueue(app =>

            {

                var ui = app.ActiveUIDocument;

                if (ui == null || ui.Document.IsFamilyDocument)

                {

                    _window.ShowLog("", new List<string> { "ERROR: open a project first." });

                    return;

                }

                var systems = SystemScanner.Scan(ui.Document);
                // ShowScan runs on the window's dispatcher after this handler returns. Its
                // exceptions would not reach Execute's catch, so they are logged here.
                _window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { _window.ShowScan(systems); }
                    catch (Exception ex) { _window.ShowLog("", new List<string> { "ERROR: " + ex.Message }); }
                }));
            });
        }
        public void Preview(FilterTemplate template, string prefix)

        {

            Enqueue(app =>

            {

                var ui = app.ActiveUIDocument;

                if (ui == null || ui.Document.IsFamilyDocument)

                {

                    _window.ShowLog("", new List<string> { "ERROR: open a project first." });

                    return;

                }

                _window.ShowLog("[" + template.Name + "] preview - nothing was changed",

                    FilterEngine.Preview(ui.Document, ui.ActiveView, template, prefix));

            });

        }



        public void ScanValues(ColourOption option)

        {

            Enqueue(app =>

            {

                var ui = Project(app);

                if (ui == null) return;

                string note, hint;

                var buckets = ValueScanner.Scan(ui.Document, ui.ActiveView, option.Parameter, option.Categories, out note, out hint);

                _window.ShowValues(option, buckets, note, hint);

            });

        }



        public void RunChecks(CheckRequest request)

        {

            Enqueue(app =>

            {

                var ui = Project(app);

                if (ui != null) _window.ShowLog("[Model check]", ModelChecker.Run(ui, request, ChecksFor(ui.Document)));

            });

        }



        public void ClearChecks()

        {

            Enqueue(app =>

            {

                var ui = Project(app);

                if (ui != null) _window.ShowLog("[Model check]", ModelChecker.Clear(ui, ChecksFor(ui.Document)));

            });

        }



        /// <summary>Every request needs an open project; otherwise the error is shown

        /// in the window's log.</summary>

        private UIDocument Project(UIApplication app)

        {

            var ui = app.ActiveUIDocument;

            if (ui != null && !ui.Document.IsFamilyDocument) return ui;

            _window.ShowLog("", new List<string> { "ERROR: open a project first." });

            return null;

        }



        public void CreateLegend(FilterTemplate template, string prefix)

        {

            Enqueue(app =>

            {

                var ui = app.ActiveUIDocument;

                if (ui == null || ui.Document.IsFamilyDocument)

                {

                    _window.ShowLog("", new List<string> { "ERROR: open a project first." });

                    return;

                }

                _window.ShowLog("[" + template.Name + "]", LegendBuilder.Create(ui, template, prefix));

            });

        }



        public void Closed()

        {

            // The check keeps a newer host registered if this window closes late.
            if (_current == this) _current = null;

            _event.Dispose();

        }



        /// <summary>
        /// Actions wait here until Revit calls Execute in API context. A Denied or TimedOut raise
        /// clears the whole queue, including earlier unrun actions, so none of them can fire later
        /// against whatever model is open by then.
        /// </summary>
        private void Enqueue(Action<UIApplication> action)

        {

            _queue.Enqueue(action);

            var r = _event.Raise();

            if (r == ExternalEventRequest.Denied || r == ExternalEventRequest.TimedOut)

            {

                _queue.Clear();

                _window.ShowLog("", new List<string> { "ERROR: Revit did not accept the request (" + r.ToString()

                    + "). Finish or cancel the command that is running in Revit, then try again. Nothing was changed." });

            }

        }



        /// <summary>
        /// Several Raise calls can be served by one Execute, so the whole queue is drained here. An
        /// exception in one action is logged and the remaining actions still run.
        /// </summary>
        public void Execute(UIApplication app)

        {

            while (_queue.Count > 0)

            {

                var action = _queue.Dequeue();

                try { action(app); }

                catch (Exception ex) { _window.ShowLog("", new List<string> { "ERROR: " + ex.Message }); }

            }

        }



        public string GetName()

        {

            return "MEP Filter Manager";

        }



        private List<string> Execute(UIApplication app, RunRequest request)

        {

            var ui = app.ActiveUIDocument;

            if (ui == null) return new List<string> { "ERROR: open a project first." };

            var doc = ui.Document;

            if (doc.IsFamilyDocument) return new List<string> { "ERROR: view filters are not available in the family editor." };

            var targets = new List<View>();
            // CreateOnly writes no views, so it needs no target view.
            if (request.Mode != RunMode.CreateOnly)
            {
                if (request.ActiveView)
                {
                    // The active view is taken live from Revit, so it cannot belong to another
                    // project.
                    if (ui.ActiveView != null) targets.Add(ui.ActiveView);
                }
                else
                {
                    // Ids were chosen against the model that was open when the form
                    // loaded. If that model was closed and another opened, an Id from
                    // one project can resolve to a different view in the other - a
                    // wrong-view write nobody expects. Refuse and reload instead.
                    if (!IsCurrentDocument(doc))
                    {
                        LoadViews(doc, ui.ActiveView, false);
                        return new List<string> { "ERROR: the active project changed. The view list was reloaded - check the views again." };
                    }
                    // Ids that no longer resolve to a view are skipped silently. The count check
                    // below catches the case where none are left.
                    foreach (ElementId id in request.ViewIds)
                        if (doc.GetElement(id) is View v) targets.Add(v);
                }
                if (targets.Count == 0) return new List<string> { "ERROR: no target view." };
            }

            return FilterEngine.Run(doc, request.Template, request.Prefix, targets, request.Mode, request.UseViewTemplate, request.Reorder);

        }

    }

}
