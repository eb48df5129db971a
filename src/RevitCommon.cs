/*
 * Helpers for Revit commands: one returns the active project or an error message, two build a
 * default export folder and file name from the model, and the rest run transactions without
 * failure dialogs. Start calls Quiet, which attaches a QuietFailures preprocessor, and then starts
 * the transaction; the caller passes the same QuietFailures object to Commit. During commit, the
 * preprocessor deletes warnings and records the first error's text, and Commit reports that text
 * when the transaction does not commit.
 */
using System;


using System.IO;


using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Events;

using Autodesk.Revit.UI;



namespace MEPFilterManager

{
    internal static class RevitCommon

    {

        /// <summary>
        /// Returns null, with message set for the caller, when no document is active or the active
        /// one is a family.
        /// </summary>
        public static UIDocument Project(ExternalCommandData data, ref string message)

        {

            var ui = data.Application.ActiveUIDocument;

            if (ui != null && !ui.Document.IsFamilyDocument) return ui;

            message = "Open a project first.";

            return null;

        }



        public static string DefaultFolder(Document doc)

        {

            try

            {

                // Cloud models and paths containing "://" have no usable local folder. Those
                // cases, and any exception raised here, fall through to My Documents.
                if (doc != null && !doc.IsModelInCloud && !string.IsNullOrEmpty(doc.PathName)

                    && doc.PathName.IndexOf("://", StringComparison.Ordinal) < 0)

                {

                    string dir = Path.GetDirectoryName(doc.PathName);

                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) return dir;

                }

            }

            catch { }

            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        }



        public static string DefaultName(Document doc)

        {

            // Worked example: a title of "Tower.rvt" becomes "Tower". A title of "A:B" becomes
            // "A_B". A title that ends up empty returns "Model".
            string name = doc?.Title ?? "Model";

            if (name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))

                name = name.Substring(0, name.Length - 4);

            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');

            return name.Length == 0 ? "Model" : name;

        }



        public static QuietFailures Quiet(Transaction t)

        {

            var q = new QuietFailures();

            var opts = t.GetFailureHandlingOptions();

            opts.SetFailuresPreprocessor(q);

            // Clearing after rollback means failures posted by a rolled-back transaction are not
            // kept.
            opts.SetClearAfterRollback(true);

            opts.SetForcedModalHandling(false);

            t.SetFailureHandlingOptions(opts);

            return q;

        }



        /// <summary>Start the work inside a transaction that never opens a dialog.</summary>

        public static QuietFailures Start(Transaction t)

        {

            var q = Quiet(t);

            // Throws rather than returning a transaction that never started, so callers need no
            // status check.
            if (t.Start() != TransactionStatus.Started)

                throw new InvalidOperationException(

                    "Revit could not start a transaction - is the model read-only or a linked file?");

            return q;

        }



        /// <summary>Commit and read the outcome in one expression. When Revit does not

        /// commit, error holds the reason.</summary>

        public static bool Commit(Transaction t, QuietFailures q, out string error)

        {

            error = "";

            if (t.Commit() != TransactionStatus.Committed)

            {

                // Falls back to generic text when the preprocessor recorded nothing.
                error = q != null && q.Error.Length > 0 ? q.Error : "Revit rolled the transaction back.";

                return false;

            }

            return true;

        }



        public static bool OwnedByOther(Document doc, ElementId id)

        {

            try

            {

                // Returns false for non-workshared models, and also when the status lookup throws.
                return doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser;

            }

            catch { return false; }

        }

    }



    internal sealed class QuietFailures : IFailuresPreprocessor

    {

        public string Error = "";

        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)

        {

            foreach (var fm in a.GetFailureMessages())

            {

                // Warnings are deleted so no dialog appears. The first non-warning stops the loop,
                // stores its description and rolls the whole transaction back.
                if (fm.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(fm);

                else

                {

                    try { Error = fm.GetDescriptionText(); } catch { Error = "Revit reported an error."; }

                    return FailureProcessingResult.ProceedWithRollBack;

                }

            }

            return FailureProcessingResult.Continue;

        }

    }

}
