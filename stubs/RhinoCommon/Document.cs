// Stand-in for RhinoCommon's RhinoDoc, Rhino.DocObjects and Rhino.DocObjects.Tables (Rhino is a CAD host
// and is not rebuilt): a model document with objects (meshes read from OBJ files), layers with parents,
// selection, the four standard model views and a named-view table, with the members the plug-in calls.
using System.Globalization;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private uint _undoRecord;

        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            Views = new ViewTable(this);
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        public string Name { get; internal set; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; }
        public NamedViewTable NamedViews { get; } = new();

        /// <summary>A new model as Rhino's default template opens it: a Default layer and the four model views.</summary>
        internal static RhinoDoc Create()
        {
            var doc = new RhinoDoc();
            doc.Layers.Add("Default", System.Drawing.Color.Black);
            doc.Views.AddStandardViews();
            return doc;
        }

        /// <summary>Reads a file into the model. OBJ is the format this stand-in reads: each object
        /// ("o") becomes a mesh on the current layer.</summary>
        public bool Import(string filePath)
        {
            if (!File.Exists(filePath) || !string.Equals(Path.GetExtension(filePath), ".obj", StringComparison.OrdinalIgnoreCase))
                return false;
            List<Mesh> meshes;
            try { meshes = ReadObj(File.ReadAllLines(filePath)); }
            catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException or KeyNotFoundException) { return false; }
            foreach (var mesh in meshes) Objects.Add(mesh);
            return true;
        }

        public uint BeginUndoRecord(string description) => ++_undoRecord;

        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber == _undoRecord;

        /// <summary>The model is in millimeters, as the default template is.</summary>
        public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
        {
            var name = abbreviate ? "mm" : singular ? "millimeter" : "millimeters";
            return capitalize && !abbreviate ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        }

        private static List<Mesh> ReadObj(IEnumerable<string> lines)
        {
            var vertices = new List<Point3d>();
            var meshes = new List<Mesh>();
            var faces = new List<int[]>();
            int sectionStart = 0;

            void EndObject()
            {
                // The object's faces pick its vertices; an object without faces keeps the vertices it declared.
                var used = faces.Count > 0
                    ? faces.SelectMany(f => f).Distinct().ToList()
                    : Enumerable.Range(sectionStart, vertices.Count - sectionStart).ToList();
                if (used.Count > 0)
                {
                    var remap = used.Select((v, i) => (v, i)).ToDictionary(p => p.v, p => p.i);
                    var mesh = new Mesh();
                    mesh.Vertices.AddRange(used.Select(i => vertices[i]));
                    mesh.Faces.AddRange(faces.Select(f => f.Select(i => remap[i]).ToArray()));
                    meshes.Add(mesh);
                }
                faces = new List<int[]>();
                sectionStart = vertices.Count;
            }

            double Number(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

            foreach (var raw in lines)
            {
                var parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                switch (parts[0])
                {
                    case "v" when parts.Length >= 4:
                        vertices.Add(new Point3d(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                        break;
                    case "f" when parts.Length >= 4:
                        faces.Add(parts.Skip(1).Select(token =>
                        {
                            int n = int.Parse(token.Split('/')[0], CultureInfo.InvariantCulture);
                            int index = n < 0 ? vertices.Count + n : n - 1; // negative indices count back
                            if (index < 0 || index >= vertices.Count) throw new ArgumentOutOfRangeException(nameof(lines), "face index " + n);
                            return index;
                        }).ToArray());
                        break;
                    case "o":
                        EndObject();
                        break;
                }
            }
            EndObject();
            return meshes;
        }
    }
}

namespace Rhino.DocObjects
{
    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc document, GeometryBase geometry, int layerIndex)
        {
            Document = document;
            Geometry = geometry;
            Attributes = new ObjectAttributes { LayerIndex = layerIndex };
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        internal RhinoDoc Document { get; }
        internal bool Selected { get; set; }

        /// <summary>Writes attribute edits into the document; a layer that does not exist is refused.</summary>
        public bool CommitChanges()
        {
            var index = Attributes.LayerIndex;
            return Document.Objects.FindId(Id) == this && index >= 0 && index < Document.Layers.Count;
        }

        /// <returns>0 when not selected, 2 when the whole object is.</returns>
        public int IsSelected(bool checkSubObjects) => Selected ? 2 : 0;
    }

    /// <summary>A block reference. The OBJ import makes none; the type is here for the code that looks for them.</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc document, InstanceDefinition definition, int layerIndex)
            : base(document, new Mesh(), layerIndex) => InstanceDefinition = definition;

        public InstanceDefinition InstanceDefinition { get; }
    }

    public class InstanceDefinition
    {
        internal List<RhinoObject> Parts { get; } = new();

        public RhinoObject[] GetObjects() => Parts.ToArray();
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
    }

    public class Layer
    {
        public static string NamePathSeparator => "::";

        public string Name { get; set; }
        public Guid Id { get; internal set; }
        public int Index { get; internal set; } = -1;
        public Guid ParentLayerId { get; set; }
        public System.Drawing.Color Color { get; set; }
    }

    /// <summary>A saved view: its name and the projection it restores.</summary>
    public class ViewInfo
    {
        public string Name { get; internal set; }
        internal ViewProjection Projection { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The objects in the model. Every object is a normal one: none is hidden, locked or a light.</summary>
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new();

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        internal Guid Add(GeometryBase geometry)
        {
            var added = new RhinoObject(_doc, geometry, _doc.Layers.CurrentLayerIndex);
            lock (_objects) _objects.Add(added);
            return added.Id;
        }

        public RhinoObject FindId(Guid id) { lock (_objects) return _objects.FirstOrDefault(o => o.Id == id); }

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            settings.NormalObjects ? Snapshot() : Array.Empty<RhinoObject>();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            Snapshot().Where(o => o.Selected).ToArray();

        /// <summary>Moves the object's geometry; with <paramref name="deleteOriginal"/> off, a moved copy is added.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var found = FindId(objectId);
            if (found == null) return Guid.Empty;
            if (deleteOriginal) return found.Geometry.Transform(xform) ? found.Id : Guid.Empty;
            var copy = found.Geometry.Copy();
            copy.Transform(xform);
            return Add(copy);
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            lock (_objects) return _objects.RemoveAll(o => o.Id == objectId) > 0;
        }

        public bool Select(Guid objectId, bool select)
        {
            var found = FindId(objectId);
            if (found == null) return false;
            found.Selected = select;
            return true;
        }

        public int UnselectAll()
        {
            var selected = Snapshot().Where(o => o.Selected).ToList();
            selected.ForEach(o => o.Selected = false);
            return selected.Count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => ((IEnumerable<RhinoObject>)Snapshot()).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private RhinoObject[] Snapshot() { lock (_objects) return _objects.ToArray(); }
    }

    public sealed class LayerTable
    {
        private readonly List<Layer> _layers = new();

        public int Count => _layers.Count;

        public Layer this[int index] => _layers[index];

        public int CurrentLayerIndex { get; private set; }

        /// <summary>The first layer with this name, at any depth (names compare case-insensitively).</summary>
        public Layer FindName(string layerName) =>
            _layers.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        /// <summary>The index of the layer at "Parent::Child", else <paramref name="notFoundReturnValue"/>.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            _layers.FirstOrDefault(l => string.Equals(FullPath(l), layerPath, StringComparison.OrdinalIgnoreCase))?.Index
            ?? notFoundReturnValue;

        public int Add(string layerName, System.Drawing.Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        /// <summary>Adds a copy of <paramref name="layer"/>; -1 for a blank name, a name its siblings
        /// already use, or a parent that is not in the table.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrWhiteSpace(layer.Name)) return -1;
            if (layer.ParentLayerId != Guid.Empty && _layers.All(l => l.Id != layer.ParentLayerId)) return -1;
            if (_layers.Any(l => l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                return -1;
            _layers.Add(new Layer { Name = layer.Name, Color = layer.Color, ParentLayerId = layer.ParentLayerId, Id = Guid.NewGuid(), Index = _layers.Count });
            return _layers.Count - 1;
        }

        private string FullPath(Layer layer)
        {
            var parent = _layers.FirstOrDefault(l => l.Id == layer.ParentLayerId && layer.ParentLayerId != Guid.Empty);
            return parent == null ? layer.Name : FullPath(parent) + Layer.NamePathSeparator + layer.Name;
        }
    }

    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoView> _views = new();

        internal ViewTable(RhinoDoc doc) => _doc = doc;

        public RhinoView ActiveView { get; private set; }

        internal void AddStandardViews()
        {
            foreach (var projection in new[] { ViewProjection.Top, ViewProjection.Front, ViewProjection.Right, ViewProjection.Perspective })
                _views.Add(new RhinoView(_doc, projection));
            ActiveView = _views[3];
        }

        public RhinoView[] GetViewList(ViewTypeFilter filter) =>
            (filter & ViewTypeFilter.Model) != 0 ? _views.ToArray() : Array.Empty<RhinoView>();

        /// <summary>Nothing is kept between draws: every capture draws the model as it is then.</summary>
        public void Redraw() { }

        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class NamedViewTable
    {
        private readonly List<ViewInfo> _views = new();

        public int Count => _views.Count;

        public ViewInfo this[int index] => _views[index];

        public bool Restore(int index, RhinoViewport viewport)
        {
            if (index < 0 || index >= _views.Count) return false;
            viewport.Projection = _views[index].Projection;
            return true;
        }
    }
}
