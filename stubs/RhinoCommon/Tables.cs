// Stand-in for the CAD host's document tables (RhinoCommon's Rhino.DocObjects.Tables): objects,
// layers and views, each raising the document's events synchronously as the host does.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        private RhinoObject Find(Guid id, bool deleted) => _objects.FirstOrDefault(o => o.Id == id && o.Deleted == deleted);

        /// <summary>Adds the geometry; the attributes' ObjectId is kept when no other object has it.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var attrs = (attributes ?? new ObjectAttributes()).Duplicate();
            if (attrs.ObjectId == Guid.Empty || _objects.Any(o => o.Id == attrs.ObjectId))
                attrs.ObjectId = Guid.NewGuid();
            var obj = new RhinoObject(_doc, geometry.Duplicate(), attrs);
            _objects.Add(obj);
            RhinoDoc.RaiseAdd(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => Find(id, false);

        /// <summary>Deletes the object and keeps it for an undelete (RhinoDoc.Undo).</summary>
        public bool Delete(RhinoObject obj)
        {
            var live = obj == null ? null : Find(obj.Id, false);
            if (live == null) return false;
            live.Deleted = true;
            live.Selected = false;
            _doc.PushUndo(() => Undelete(live));
            RhinoDoc.RaiseDelete(live);
            return true;
        }

        private void Undelete(RhinoObject obj)
        {
            if (!obj.Deleted || FindId(obj.Id) != null) return;
            obj.Deleted = false;
            RhinoDoc.RaiseUndelete(obj);
        }

        /// <summary>
        /// Puts new geometry under the same Id: raises ReplaceRhinoObject, then DeleteRhinoObject for
        /// the old object and AddRhinoObject for the new one.
        /// </summary>
        public bool Replace(Guid id, GeometryBase geometry, bool ignoreModes)
        {
            // ignoreModes is never read. In RhinoCommon, false makes Replace fail on locked or
            // hidden objects, while this stub replaces any live object.
            var old = FindId(id);
            if (old == null || geometry == null) return false;
            var replacement = new RhinoObject(_doc, geometry.Duplicate(), old.Attributes.Duplicate()) { Selected = old.Selected };
            _objects[_objects.IndexOf(old)] = replacement;
            old.Deleted = true;
            RhinoDoc.RaiseReplace(new RhinoReplaceObjectEventArgs(old, replacement));
            RhinoDoc.RaiseDelete(old);
            RhinoDoc.RaiseAdd(replacement);
            return true;
        }

        public bool Replace(Guid id, Brep brep) => Replace(id, brep, true);
        public bool Replace(Guid id, Mesh mesh) => Replace(id, mesh, true);
        public bool Replace(Guid id, Curve curve) => Replace(id, curve, true);
        public bool Replace(Guid id, Extrusion extrusion) => Replace(id, extrusion, true);
        public bool Replace(Guid id, SubD subd) => Replace(id, subd, true);
        public bool Replace(Guid id, Surface surface) => Replace(id, surface, true);

        public bool ModifyAttributes(Guid id, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(id);
            if (obj == null) return false;
            var old = obj.Attributes;
            obj.Attributes = newAttributes.Duplicate();
            obj.Attributes.ObjectId = id;
            RhinoDoc.RaiseModifyAttributes(new RhinoModifyObjectAttributesEventArgs(obj, old, obj.Attributes));
            return true;
        }

        /// <summary>
        /// The stand-in's own, for the host's Move and Copy: raises BeforeTransformObjects, then
        /// replaces each object (a move) or adds a transformed copy.
        /// </summary>
        public void TransformObjects(RhinoObject[] objects, Transform xform, bool copy)
        {
            if (objects.Length == 0) return;
            RhinoDoc.RaiseBeforeTransform(new RhinoTransformObjectsEventArgs(objects, xform, copy));
            foreach (var obj in objects)
            {
                var geometry = obj.Geometry.Duplicate();
                geometry.Transform(xform);
                if (copy)
                {
                    var attributes = obj.Attributes.Duplicate();
                    attributes.ObjectId = Guid.Empty;
                    Add(geometry, attributes);
                }
                else Replace(obj.Id, geometry, true);
            }
        }

        /// <summary>The stand-in's own: deselects every object and raises DeselectAllObjects.</summary>
        public void UnselectAll()
        {
            foreach (var obj in _objects) obj.Selected = false;
            RhinoDoc.RaiseDeselectAll(_doc);
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.Where(o => !o.Deleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum LayerTableEventType { Added, Deleted, Undeleted, Modified }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, Layer oldState, Layer newState)
        {
            Document = doc;
            EventType = type;
            OldState = oldState;
            NewState = newState;
        }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public Layer OldState { get; }
        public Layer NewState { get; }
    }

    /// <summary>Layers by index. The indexer and the enumerator hand out copies; Modify writes one back.</summary>
    public class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new() { new Layer { Name = "Default" } };

        internal LayerTable(RhinoDoc doc) { _doc = doc; _layers[0].Table = this; }

        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index].Duplicate() : null;

        public int Count => _layers.Count;

        /// <summary>"Parent::Child" for a child layer.</summary>
        public string FullPath(Layer layer)
        {
            if (layer == null) return null;
            var parent = _layers.FirstOrDefault(l => l.Id == layer.ParentLayerId && layer.ParentLayerId != Guid.Empty);
            return parent == null ? layer.Name : FullPath(parent) + "::" + layer.Name;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var index = _layers.FindIndex(l => !l.Deleted && string.Equals(FullPath(l), layerPath, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : notFoundReturnValue;
        }

        private bool NameTaken(Layer layer, int exceptIndex) =>
            _layers.Where((l, i) => i != exceptIndex && !l.Deleted && l.ParentLayerId == layer.ParentLayerId)
                .Any(l => string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds a copy of the layer; an empty name or a sibling of the same name gives -1.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer?.Name) || NameTaken(layer, -1)) return -1;
            var stored = layer.Duplicate();
            stored.Table = this;
            if (_layers.Any(l => l.Id == stored.Id)) stored.Id = Guid.NewGuid();
            _layers.Add(stored);
            RhinoDoc.RaiseLayer(new LayerTableEventArgs(_doc, LayerTableEventType.Added, null, stored.Duplicate()));
            return _layers.Count - 1;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= _layers.Count || _layers[layerIndex].Deleted) return false;
            if (string.IsNullOrEmpty(newSettings.Name) || NameTaken(newSettings, layerIndex)) return false;
            var old = _layers[layerIndex];
            var stored = newSettings.Duplicate();
            stored.Id = old.Id;
            stored.Table = this;
            _layers[layerIndex] = stored;
            RhinoDoc.RaiseLayer(new LayerTableEventArgs(_doc, LayerTableEventType.Modified, old.Duplicate(), stored.Duplicate()));
            // Hiding or locking a layer deselects its objects.
            if ((old.IsVisible && !stored.IsVisible) || (!old.IsLocked && stored.IsLocked))
            {
                var deselected = _doc.Objects.Where(o => o.Attributes.LayerIndex == layerIndex && o.IsSelected(false) > 0).ToArray();
                foreach (var obj in deselected) obj.Selected = false;
                if (deselected.Length > 0) RhinoDoc.RaiseSelection(_doc, false, deselected);
            }
            return true;
        }

        /// <summary>Deletes the layer and the objects on it, and keeps it for an undelete (RhinoDoc.Undo).</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= _layers.Count || _layers[layerIndex].Deleted) return false;
            if (_layers.Count(l => !l.Deleted) == 1) return false;
            foreach (var obj in _doc.Objects.Where(o => o.Attributes.LayerIndex == layerIndex).ToList())
                _doc.Objects.Delete(obj);
            var layer = _layers[layerIndex];
            layer.Deleted = true;
            _doc.PushUndo(() => Undelete(layerIndex));
            RhinoDoc.RaiseLayer(new LayerTableEventArgs(_doc, LayerTableEventType.Deleted, layer.Duplicate(), null));
            return true;
        }

        public bool Undelete(int layerIndex)
        {
            var layer = layerIndex >= 0 && layerIndex < _layers.Count ? _layers[layerIndex] : null;
            if (layer == null || !layer.Deleted || NameTaken(layer, layerIndex)) return false;
            layer.Deleted = false;
            RhinoDoc.RaiseLayer(new LayerTableEventArgs(_doc, LayerTableEventType.Undeleted, null, layer.Duplicate()));
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.Where(l => !l.Deleted).Select(l => l.Duplicate()).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoPageView> _pages = new();

        internal ViewTable(RhinoDoc doc) { _doc = doc; }

        public RhinoView ActiveView { get; } = new RhinoView();

        /// <summary>The stand-in's own: what the conduits drew in the last redraw, one line per mark.</summary>
        public IReadOnlyList<string> LastDrawn { get; private set; } = Array.Empty<string>();

        /// <summary>Runs every enabled conduit on a pipeline that records what it draws.</summary>
        public void Redraw()
        {
            var pipeline = new DisplayPipeline();
            DisplayConduit.DrawAll(new DrawEventArgs(pipeline));
            LastDrawn = pipeline.Drawn;
        }

        public RhinoPageView[] GetPageViews() => _pages.ToArray();

        public RhinoPageView AddPageView(string title) => AddPageView(title, 297, 210);

        public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
        {
            var page = new RhinoPageView(this) { PageName = title, PageWidth = pageWidth, PageHeight = pageHeight };
            _pages.Add(page);
            return page;
        }

        internal void Remove(RhinoPageView page) => _pages.Remove(page);
    }
}
