using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using LormeTor.Tools;

namespace LormeTor.RhinoHost
{
    // Imports a provider's model into the open Rhino document the way a person would import a file:
    // the objects arrive selected, sized sensibly, standing on their feet at the chosen point, and
    // gathered onto a MelvoVo layer.
    //
    // Pure Rhino HOST code. Everything that decides *what* may be imported lives in `ModelInsertPlan` instead.
    internal static class ModelInserter
    {
        /// <summary>
        /// Imports <paramref name="bytes"/> into <paramref name="doc"/> at <paramref name="basePoint"/>
        /// and reports what happened. Never throws - failures come back in the <see cref="InsertOutcome"/>
        /// so the caller can print a tidy message or error the Grasshopper component.
        /// </summary>
        /// <param name="chooseTargetLongest">
        /// Called once the model's real size is known, with that size, so a caller can ask how big to
        /// make it. Returning null keeps the imported size; returning 0 or less cancels the insert.
        /// Null entirely keeps the imported size.
        /// </param>
        public static InsertOutcome Insert(
            RhinoDoc? doc,
            byte[] bytes,
            string fileName,
            Point3d basePoint,
            Func<double, double?>? chooseTargetLongest,
            string toolName)
        {
            // These checks return before the temp folder and the undo record exist, so nothing
            // needs cleaning up on these paths.
            if (doc == null)
            {
                return InsertOutcome.Failed("There is no open Rhino document to insert into.");
            }

            string? refused = ModelInsertPlan.RefusalFor(fileName);
            if (refused != null)
            {
                return InsertOutcome.Failed(refused);
            }

            if (bytes == null || bytes.Length == 0)
            {
                return InsertOutcome.Failed("That result downloaded as an empty file, so there is nothing to insert.");
            }

            // A fresh GUID folder for each insert stops repeated or concurrent inserts of the same
            // file name from colliding. It also lets the whole folder be deleted recursively
            // afterwards.
            string tempRoot = Path.Combine(Path.GetTempPath(), "MelvoVo", "insert", Guid.NewGuid().ToString("N"));
            // The provider's file name is kept after being made safe, so its extension carries
            // through to the import.
            string tempFile = Path.Combine(tempRoot, SafeFileName(fileName));

            // One undo record around the whole insert, so a single Ctrl+Z takes the model back out instead
            // of walking back through selection changes and layer moves one at a time. Ended in the finally
            // block so it never stays open, even when the import fails or the user cancels the size prompt.
            uint undoRecord = doc.BeginUndoRecord("Insert MelvoVo model");
            try
            {
                Directory.CreateDirectory(tempRoot);
                File.WriteAllBytes(tempFile, bytes);

                // Snapshot taken before the import. The difference afterwards is exactly the new
                // ids, as long as both lists include the same hidden and locked objects.
                var before = ObjectIds(doc);
                if (!doc.Import(tempFile))
                {
                    return InsertOutcome.Failed(
                        "Rhino could not import " + Path.GetExtension(tempFile) + ". Save as writes the file.");
                }

                // Whatever the import added is ours to arrange; everything already in the model is theirs.
                var imported = ObjectIds(doc).Except(before).ToList();
                if (imported.Count == 0)
                {
                    return InsertOutcome.Failed("The model imported with no geometry in it.");
                }

                var box = BoundingBoxOf(doc, imported);
                // BoundingBoxOf skips objects that have no geometry or no valid box. If none of
                // them contribute, the box stays Empty and therefore invalid.
                if (!box.IsValid)
                {
                    return InsertOutcome.Failed("The imported model has no measurable size, so it cannot be placed.");
                }

                double importedLongest = LongestSide(box);
                // No chooser, or a null answer, keeps the imported size.
                double targetLongest = chooseTargetLongest == null
                    ? importedLongest
                    : chooseTargetLongest(importedLongest) ?? importedLongest;

                // A chosen size of 0 or less cancels the insert, and the imported objects are taken back out.
                if (chooseTargetLongest != null && targetLongest <= 0 && importedLongest > 0)
                {
                    Remove(doc, imported);
                    return InsertOutcome.Cancel();
                }

                // Scale about the base so the model grows upwards out of the point rather than around it.
                double factor = ModelInsertPlan.ScaleFactorFor(importedLongest, targetLongest);
                // The pivot is the bottom centre of the box. For x 0..10, y 0..4, z 2..8 it is (5,
                // 2, 2). Scaling about it keeps it fixed, so one translation then lands it on
                // basePoint.
                var scalePivot = new Point3d(box.Center.X, box.Center.Y, box.Min.Z);
                // An exact factor of 1.0 skips a transform pass that would not change anything.
                if (factor != 1.0)
                {
                    Apply(doc, imported, Transform.Scale(scalePivot, factor));
                }

                // Feet on the point, centred on its footprint - scaling leaves the pivot where it was.
                Apply(doc, imported, Transform.Translation(basePoint - scalePivot));

                MoveToLayer(doc, imported, toolName);

                // Clears the user's selection first so that only the newly imported objects end up
                // selected.
                doc.Objects.UnselectAll();
                foreach (var id in imported)
                {
                    doc.Objects.Select(id, true);
                }
                doc.Views.Redraw();

                return InsertOutcome.Inserted(imported.Count);
            }
            catch (Exception ex)
            {
                // Any exception becomes a Failed outcome carrying its message. The finally block
                // still ends the undo record and deletes the temp folder.
                return InsertOutcome.Failed(ex.Message);
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);

                try
                {
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, recursive: true);
                    }
                }
                catch (IOException)
                {
                    // Temp files are OS-managed; a file another process still holds is not worth failing an import over.
                }
                catch (UnauthorizedAccessException)
                {
                    // Same as above - cleanup is best-effort and must never escape this method.
                }
            }
        }

        private static List<Guid> ObjectIds(RhinoDoc doc)
        {
            var settings = new ObjectEnumeratorSettings
            {
                // Include everything a person could have in the model; an import can land on a hidden layer
                // or come in locked, and either way it is part of what we have to find and arrange.
                DeletedObjects = false,
                HiddenObjects = true,
                IncludeGrips = false,
                IncludeLights = true,
                IncludePhantoms = false,
                NormalObjects = true,
                LockedObjects = true,
            };

            return doc.Objects.GetObjectList(settings).Select(o => o.Id).ToList();
        }

        private static BoundingBox BoundingBoxOf(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            var box = BoundingBox.Empty;
            foreach (var id in ids)
            {
                var geometry = doc.Objects.FindId(id)?.Geometry;
                if (geometry == null)
                {
                    continue;
                }

                // The accurate box is used so the scale and the placement work from the geometry's
                // true extents, not from a loose estimate.
                var part = geometry.GetBoundingBox(true);
                if (part.IsValid)
                {
                    box.Union(part);
                }
            }

            return box;
        }

        private static double LongestSide(BoundingBox box)
        {
            // World-axis-aligned extents. For a box 10 x 4 x 6 the longest side is 10, whatever
            // the model's orientation.
            double dx = box.Max.X - box.Min.X;
            double dy = box.Max.Y - box.Min.Y;
            double dz = box.Max.Z - box.Min.Z;
            return Math.Max(dx, Math.Max(dy, dz));
        }

        private static void Apply(RhinoDoc doc, IEnumerable<Guid> ids, Transform xform)
        {
            foreach (var id in ids)
            {
                // deleteOriginal replaces each object with its transformed version. Without it, an
                // untransformed copy would stay behind.
                doc.Objects.Transform(id, xform, deleteOriginal: true);
            }
        }

        private static void Remove(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            foreach (var id in ids)
            {
                doc.Objects.Delete(id, quiet: true);
            }
            doc.Views.Redraw();
        }

        // Everything of one insert goes on a sub-layer named for the tool that made it, nested under
        // one shared MelvoVo layer, so each tool's results can be handled on their own while all
        // of them still sit under the one parent layer.
        private static void MoveToLayer(RhinoDoc doc, IEnumerable<Guid> ids, string toolName)
        {
            // The name is looked up first so that repeated inserts share one parent layer. A
            // negative index from Add means the layer could not be created.
            int parentIndex = doc.Layers.FindName("MelvoVo")?.Index
                ?? doc.Layers.Add("MelvoVo", System.Drawing.Color.Black);
            if (parentIndex < 0)
            {
                return; // leaving an import on the current layer beats failing it over tidiness
            }

            var parent = doc.Layers[parentIndex];
            string childName = ModelInsertPlan.ChildLayerNameFor(toolName);
            // The full path, e.g. "MelvoVo::" plus the child name, matches only a child under this
            // parent. A same-named layer elsewhere is not reused.
            string childPath = parent.Name + Layer.NamePathSeparator + childName;

            // The second argument is the value returned when no layer matches, so a miss reads as
            // -1.
            int childIndex = doc.Layers.FindByFullPath(childPath, -1);
            if (childIndex < 0)
            {
                var child = new Layer { Name = childName, ParentLayerId = parent.Id, Color = System.Drawing.Color.Black };
                childIndex = doc.Layers.Add(child);
            }
            if (childIndex < 0)
            {
                return;
            }

            foreach (var id in ids)
            {
                var rhinoObject = doc.Objects.FindId(id);
                if (rhinoObject == null)
                {
                    continue;
                }

                // Without CommitChanges the new layer index stays on the attributes and never
                // reaches the document object.
                rhinoObject.Attributes.LayerIndex = childIndex;
                // Push the move into the object now.
                rhinoObject.CommitChanges();
            }
        }

        private static string SafeFileName(string fileName)
        {
            // GetFileName drops any directory part, so the temp file always lands directly inside
            // tempRoot.
            string name = Path.GetFileName(fileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name))
            {
                return "model.glb";
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            // Each character from GetInvalidFileNameChars becomes '-', one for one. The length and
            // the extension dot are kept.
            return new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        }
    }
}
