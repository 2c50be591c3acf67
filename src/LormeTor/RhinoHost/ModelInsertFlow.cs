using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using LormeTor.Tools;

namespace LormeTor.RhinoHost
{
    /// <summary>
    /// The interactive front end for model inserts: where to put it and how big to make it, asked
    /// inside Rhino.
    /// </summary>
    internal static class ModelInsertFlow
    {
        /// <summary>
        /// Imports a model result, asking for the insertion point and the target size on the current
        /// command line. Returns false when the insert does not happen - cancelled mid-prompt, or the
        /// file could not be resolved.
        /// </summary>
        public static bool Run(RhinoDoc? doc, byte[] bytes, string fileName, string toolName)
        {
            // A name with no usable extension resolves by its bytes.
            var resolved = ModelInsertPlan.ResolveImportFileName(fileName, bytes);
            if (resolved == null)
            {
                // Say what was refused, not just that something was.
                string? sniffed = ModelInsertPlan.SniffExtension(bytes);
                RhinoApp.WriteLine("MelvoVo: " + (sniffed != null
                    ? ModelInsertPlan.RefusalFor("model" + sniffed)
                    : "this model is in a format Rhino does not recognise, so it cannot be inserted. Save as writes the file."));
                return false;
            }

            Point3d? point = AskPoint();
            if (point == null)
            {
                return false;
            }

            // The resolved name goes to the importer, so a sniffed extension decides the reader.
            InsertOutcome outcome = ModelInserter.Insert(doc, bytes, resolved, point.Value, AskTargetLongest, toolName);

            if (outcome.Cancelled)
            {
                return false;
            }

            if (!outcome.Ok)
            {
                RhinoApp.WriteLine("MelvoVo: " + (outcome.Error ?? "the model could not be inserted."));
                return false;
            }

            RhinoApp.WriteLine(outcome.ObjectCount == 1
                ? "MelvoVo: inserted 1 object, selected and on its own layer."
                : $"MelvoVo: inserted {outcome.ObjectCount} objects, selected and on their own layer.");
            return true;
        }

        private static Point3d? AskPoint()
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt("Insertion point for the model");
            gp.AcceptNothing(true);

            GetResult result = gp.Get();
            if (result == GetResult.Nothing)
            {
                // Enter places the model at the world origin; only a real cancel returns null.
                return Point3d.Origin; // Enter
            }

            return result == GetResult.Point ? gp.Point() : null;
        }

        /// <summary>
        /// Asks for the model's longest dimension, offering a suggested size as the default.
        /// </summary>
        private static double? AskTargetLongest(double importedLongest)
        {
            double suggested = ModelInsertPlan.DefaultTargetSize(importedLongest);
            if (suggested <= 0)
            {
                // Reached for sizes DefaultTargetSize rejects, and also for values so small they
                // round to 0.
                return importedLongest; // nothing numeric to go on - bring it in as the provider sized it
            }

            // Units come from the active document, not the doc passed to Run.
            string units = RhinoDoc.ActiveDoc?.GetUnitSystemName(modelUnits: true, capitalize: false,
                singular: true, abbreviate: true) ?? string.Empty;

            var gn = new GetNumber();
            gn.SetCommandPrompt("Longest dimension" + (units.Length > 0 ? " in " + units : string.Empty));
            gn.SetDefaultNumber(suggested);
            // Zero and negatives are refused at the prompt, so the 0 below only ever means no
            // number was given.
            gn.SetLowerLimit(0, strictlyGreaterThan: true);
            gn.AcceptNothing(true);

            GetResult result = gn.Get();
            if (result == GetResult.Nothing)
            {
                return suggested;
            }

            // Anything but a number comes back as 0, which cancels the insert.
            return result == GetResult.Number ? gn.Number() : 0;
        }
    }
}
