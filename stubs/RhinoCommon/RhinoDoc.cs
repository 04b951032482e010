// Stand-in for the CAD host's document (RhinoCommon's Rhino.RhinoDoc): documents with runtime
// serial numbers and the static events the host raises as the document changes.
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class RhinoDoc
    {
        private static readonly List<RhinoDoc> Open = new();
        private static uint _nextSerial = 1;
        private readonly Stack<Action> _undo = new();

        private RhinoDoc()
        {
            RuntimeSerialNumber = _nextSerial++;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Views = new ViewTable(this);
        }

        public uint RuntimeSerialNumber { get; }
        public string Path { get; private set; }
        public bool Modified { get; set; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; }

        public static RhinoDoc ActiveDoc { get; private set; }

        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        public static RhinoDoc[] OpenDocuments() => Open.ToArray();

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) =>
            Open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        /// <summary>The stand-in's own: opens a new empty document and makes it active.</summary>
        public static RhinoDoc NewDocument()
        {
            var doc = new RhinoDoc();
            Open.Add(doc);
            ActiveDoc = doc;
            return doc;
        }

        /// <summary>The stand-in's own: raises CloseDocument, then drops the document.</summary>
        public void Close()
        {
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            Open.Remove(this);
            if (ActiveDoc == this) ActiveDoc = Open.LastOrDefault();
        }

        /// <summary>The stand-in's own: undoes the last delete of an object or a layer.</summary>
        public bool Undo()
        {
            if (_undo.Count == 0) return false;
            _undo.Pop()();
            return true;
        }

        internal void PushUndo(Action undo) => _undo.Push(undo);

        /// <summary>Writes the document in the stand-in's own format: JSON of its layers and objects.</summary>
        public bool WriteFile(string path, FileWriteOptions options)
        {
            // The options are ignored here; in Rhino they set things such as the file version and
            // whether only geometry is written.
            if (!Export(path)) return false;
            Path = path;
            Modified = false;
            return true;
        }

        public bool Export(string path)
        {
            var layers = new JsonArray();
            foreach (var layer in Layers) layers.Add(Layers.FullPath(layer));
            var objects = new JsonArray();
            foreach (var obj in Objects)
                objects.Add(new JsonObject
                {
                    ["id"] = obj.Id.ToString(),
                    ["layer"] = Layers.FullPath(Layers[obj.Attributes.LayerIndex]),
                    ["geometry"] = JsonNode.Parse(obj.Geometry.ToJSON(null)),
                });
            File.WriteAllText(path, new JsonObject { ["layers"] = layers, ["objects"] = objects }.ToJsonString());
            return true;
        }

        internal static void RaiseLayer(LayerTableEventArgs e) { e.Document.Modified = true; LayerTableEvent?.Invoke(null, e); }
        internal static void RaiseAdd(RhinoObject o) { o.Document.Modified = true; AddRhinoObject?.Invoke(null, new RhinoObjectEventArgs(o)); }
        internal static void RaiseDelete(RhinoObject o) { o.Document.Modified = true; DeleteRhinoObject?.Invoke(null, new RhinoObjectEventArgs(o)); }
        internal static void RaiseUndelete(RhinoObject o) { o.Document.Modified = true; UndeleteRhinoObject?.Invoke(null, new RhinoObjectEventArgs(o)); }
        internal static void RaiseReplace(RhinoReplaceObjectEventArgs e) => ReplaceRhinoObject?.Invoke(null, e);
        internal static void RaiseModifyAttributes(RhinoModifyObjectAttributesEventArgs e) { e.Document.Modified = true; ModifyObjectAttributes?.Invoke(null, e); }
        internal static void RaiseBeforeTransform(RhinoTransformObjectsEventArgs e) => BeforeTransformObjects?.Invoke(null, e);

        internal static void RaiseSelection(RhinoDoc doc, bool selected, RhinoObject[] objects)
        {
            var e = new RhinoObjectSelectionEventArgs(doc, objects);
            (selected ? SelectObjects : DeselectObjects)?.Invoke(null, e);
        }

        internal static void RaiseDeselectAll(RhinoDoc doc) => DeselectAllObjects?.Invoke(null, new RhinoDeselectAllObjectsEventArgs(doc));
    }
}
