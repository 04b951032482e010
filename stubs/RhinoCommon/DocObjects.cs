// Stand-in for the CAD host's document objects (RhinoCommon's Rhino.DocObjects): objects,
// attributes, layers and the event arguments the document raises.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// These members are numbered 0 to 6 in order, and an object whose geometry class has none of
    /// these names is None; RhinoCommon's ObjectType is a flags enum with many more members and
    /// other values, so compare by name, not by number.
    /// </summary>
    public enum ObjectType { None, Curve, Surface, Brep, Mesh, Extrusion, SubD }

    public class ObjectAttributes
    {
        public Guid ObjectId { get; set; }
        public int LayerIndex { get; set; }
        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = document;
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id => Attributes.ObjectId;
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }
        internal bool Selected { get; set; }
        internal bool Deleted { get; set; }

        public ObjectType ObjectType => Enum.TryParse<ObjectType>(Geometry.GetType().Name, out var t) ? t : ObjectType.None;

        /// <summary>0 when not selected, 1 when selected.</summary>
        public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;

        /// <summary>Selects or deselects the object; a change raises SelectObjects or DeselectObjects.</summary>
        public int Select(bool on)
        {
            // Only a deleted object or an unchanged state returns 0 here; layer visibility and
            // locking are not checked, while the host's Select by default will not select an
            // object on a hidden or locked layer.
            if (Deleted || Selected == on) return 0;
            Selected = on;
            RhinoDoc.RaiseSelection(Document, on, new[] { this });
            return 1;
        }
    }

    public class Layer
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public Guid ParentLayerId { get; set; }
        /// <summary>"Parent::Child" for a child layer of a document; the name alone for a layer of none.</summary>
        public string FullPath => Table?.FullPath(this) ?? Name;
        internal Tables.LayerTable Table { get; set; }
        internal bool Deleted { get; set; }
        internal Layer Duplicate() => (Layer)MemberwiseClone();
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
        {
            OldRhinoObject = oldObject;
            NewRhinoObject = newObject;
        }
        public Guid ObjectId => OldRhinoObject.Id;
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            RhinoObject = obj;
            OldAttributes = oldAttributes;
            NewAttributes = newAttributes;
        }
        public RhinoDoc Document => RhinoObject.Document;
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, Transform transform, bool copy)
        {
            Objects = objects;
            Transform = transform;
            ObjectsWillBeCopied = copy;
        }
        public RhinoObject[] Objects { get; }
        public Transform Transform { get; }
        public bool ObjectsWillBeCopied { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject[] objects) { Document = doc; RhinoObjects = objects; }
        public RhinoDoc Document { get; }
        public RhinoObject[] RhinoObjects { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public int FileVersion { get; set; }
        public bool IncludeHistory { get; set; }
        public bool IncludeRenderMeshes { get; set; }
        public bool IncludePreviewImage { get; set; }
        public bool WriteUserData { get; set; }
        public bool SuppressDialogBoxes { get; set; }
    }
}
