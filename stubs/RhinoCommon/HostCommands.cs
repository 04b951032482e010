// Stand-in for the CAD host's own commands: just enough to raise every document event the
// plug-in handles and to print the result. Each takes plain words after its name.
using System.Globalization;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;

namespace Rhino.Commands
{
    internal abstract class HostCommand : Command
    {
        protected static string Word(string prompt)
        {
            var answer = "";
            return RhinoGet.GetString(prompt, true, ref answer) == Result.Success ? answer : null;
        }

        /// <summary>An optional answer is taken only from the words typed after the command.</summary>
        protected static string OptionalWord(string prompt) => RhinoGet.Words.Count > 0 ? Word(prompt) : null;

        protected static double[] Numbers(string prompt, bool optional = false)
        {
            var word = optional ? OptionalWord(prompt) : Word(prompt);
            return word?.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        }

        protected static Point3d Point(string prompt)
        {
            var n = Numbers(prompt);
            return new Point3d(n[0], n[1], n[2]);
        }

        protected static RhinoObject[] Selected(RhinoDoc doc) => doc.Objects.Where(o => o.IsSelected(false) > 0).ToArray();

        protected static int LayerIndex(RhinoDoc doc, string prompt)
        {
            var index = doc.Layers.FindByFullPath(Word(prompt) ?? "", -1);
            if (index < 0) RhinoApp.WriteLine("No such layer.");
            return index;
        }

        /// <summary>The page view named by the next answer, or null.</summary>
        protected static Display.RhinoPageView Page(RhinoDoc doc)
        {
            var name = Word("Layout");
            return doc.Views.GetPageViews().FirstOrDefault(p => p.PageName == name);
        }

        protected static Result ModifyLayer(RhinoDoc doc, Action<Layer> change)
        {
            var index = LayerIndex(doc, "Layer");
            if (index < 0) return Result.Failure;
            var layer = doc.Layers[index];
            change(layer);
            return doc.Layers.Modify(layer, index, true) ? Result.Success : Result.Failure;
        }
    }

    internal sealed class LineCommand : HostCommand
    {
        public override string EnglishName => "Line";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var id = doc.Objects.Add(new Curve(new[] { Point("Start"), Point("End") }), new ObjectAttributes { LayerIndex = FirstLayer(doc) });
            RhinoApp.WriteLine("Added " + id);
            return Result.Success;
        }

        /// <summary>
        /// New lines go on the document's first layer here, whereas the host puts new objects on
        /// the current layer.
        /// </summary>
        private static int FirstLayer(RhinoDoc doc) => doc.Layers.FindByFullPath(doc.Layers.FullPath(doc.Layers.First()), 0);
    }

    internal sealed class SelAllCommand : HostCommand
    {
        public override string EnglishName => "SelAll";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var changed = doc.Objects.Where(o => o.IsSelected(false) == 0).ToArray();
            // Every unselected object is selected here, whatever its layer, with one selection
            // event for all of them; the host's SelAll skips objects on hidden or locked layers.
            foreach (var obj in changed) obj.Selected = true;
            if (changed.Length > 0) RhinoDoc.RaiseSelection(doc, true, changed);
            return Result.Success;
        }
    }

    internal sealed class SelNoneCommand : HostCommand
    {
        public override string EnglishName => "SelNone";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { doc.Objects.UnselectAll(); return Result.Success; }
    }

    internal sealed class SelIdCommand : HostCommand
    {
        public override string EnglishName => "SelId";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var obj = Guid.TryParse(Word("Object id"), out var id) ? doc.Objects.FindId(id) : null;
            if (obj == null) { RhinoApp.WriteLine("No such object."); return Result.Failure; }
            obj.Select(true);
            return Result.Success;
        }
    }

    internal class MoveCommand : HostCommand
    {
        public override string EnglishName => "Move";
        protected virtual bool Copy => false;
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // One dx,dy,dz answer gives the move here, whereas the host's Move asks for a base
            // point and a target point.
            var d = Numbers("Translation dx,dy,dz");
            doc.Objects.TransformObjects(Selected(doc), Transform.Translation(d[0], d[1], d[2]), Copy);
            return Result.Success;
        }
    }

    internal sealed class CopyCommand : MoveCommand
    {
        public override string EnglishName => "Copy";
        protected override bool Copy => true;
    }

    /// <summary>An in-place edit: moves the first point of each selected object, replacing it without a transform.</summary>
    internal sealed class SetStartCommand : HostCommand
    {
        public override string EnglishName => "SetStart";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var point = Point("New start x,y,z");
            foreach (var obj in Selected(doc))
            {
                var geometry = obj.Geometry.Duplicate();
                geometry.Points[0] = point;
                doc.Objects.Replace(obj.Id, geometry, true);
            }
            return Result.Success;
        }
    }

    internal sealed class DeleteCommand : HostCommand
    {
        public override string EnglishName => "Delete";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            foreach (var obj in Selected(doc)) doc.Objects.Delete(obj);
            return Result.Success;
        }
    }

    internal sealed class UndoCommand : HostCommand
    {
        public override string EnglishName => "Undo";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => doc.Undo() ? Result.Success : Result.Nothing;
    }

    internal sealed class ChangeLayerCommand : HostCommand
    {
        public override string EnglishName => "ChangeLayer";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var index = LayerIndex(doc, "Layer");
            if (index < 0) return Result.Failure;
            foreach (var obj in Selected(doc))
            {
                var attributes = obj.Attributes.Duplicate();
                attributes.LayerIndex = index;
                doc.Objects.ModifyAttributes(obj.Id, attributes, true);
            }
            return Result.Success;
        }
    }

    internal sealed class NewLayerCommand : HostCommand
    {
        public override string EnglishName => "NewLayer";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var layer = new Layer { Name = Word("Name") };
            var parent = OptionalWord("Parent");
            if (parent != null)
            {
                var parentIndex = doc.Layers.FindByFullPath(parent, -1);
                if (parentIndex < 0) { RhinoApp.WriteLine("No such layer."); return Result.Failure; }
                layer.ParentLayerId = doc.Layers[parentIndex].Id;
            }
            return doc.Layers.Add(layer) >= 0 ? Result.Success : Result.Failure;
        }
    }

    internal sealed class RenameLayerCommand : HostCommand
    {
        public override string EnglishName => "RenameLayer";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => ModifyLayer(doc, l => l.Name = Word("New name"));
    }

    internal sealed class LayerColorCommand : HostCommand
    {
        public override string EnglishName => "LayerColor";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => ModifyLayer(doc, l =>
        {
            var c = Numbers("Colour r,g,b");
            l.Color = System.Drawing.Color.FromArgb((int)c[0], (int)c[1], (int)c[2]);
        });
    }

    internal sealed class HideLayerCommand : HostCommand
    {
        public override string EnglishName => "HideLayer";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => ModifyLayer(doc, l => l.IsVisible = false);
    }

    internal sealed class ShowLayerCommand : HostCommand
    {
        public override string EnglishName => "ShowLayer";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => ModifyLayer(doc, l => l.IsVisible = true);
    }

    internal sealed class LockLayerCommand : HostCommand
    {
        public override string EnglishName => "LockLayer";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => ModifyLayer(doc, l => l.IsLocked = true);
    }

    internal sealed class UnlockLayerCommand : HostCommand
    {
        public override string EnglishName => "UnlockLayer";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => ModifyLayer(doc, l => l.IsLocked = false);
    }

    internal sealed class DeleteLayerCommand : HostCommand
    {
        public override string EnglishName => "DeleteLayer";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var index = LayerIndex(doc, "Layer");
            return index >= 0 && doc.Layers.Delete(index, true) ? Result.Success : Result.Failure;
        }
    }

    internal sealed class NewLayoutCommand : HostCommand
    {
        public override string EnglishName => "NewLayout";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var name = Word("Name");
            var size = Numbers("Width,height", optional: true);
            if (size != null) doc.Views.AddPageView(name, size[0], size[1]);
            else doc.Views.AddPageView(name);
            return Result.Success;
        }
    }

    internal sealed class ResizeLayoutCommand : HostCommand
    {
        public override string EnglishName => "ResizeLayout";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var page = Page(doc);
            var size = Numbers("Width,height");
            if (page == null) return Result.Failure;
            page.PageWidth = size[0];
            page.PageHeight = size[1];
            return Result.Success;
        }
    }

    internal sealed class CloseLayoutCommand : HostCommand
    {
        public override string EnglishName => "CloseLayout";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var page = Page(doc);
            page?.Close();
            return page != null ? Result.Success : Result.Failure;
        }
    }

    internal sealed class SaveCommand : HostCommand
    {
        public override string EnglishName => "Save";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // With no name typed, the document's own path is used, and a document with no path
            // fails; the host would ask for a file name instead.
            var path = Word("File name") ?? doc.Path;
            return path != null && doc.WriteFile(path, new FileWriteOptions()) ? Result.Success : Result.Failure;
        }
    }

    /// <summary>Closes the active document; the answer "Yes" to the save prompt saves it to its path first.</summary>
    internal sealed class CloseCommand : HostCommand
    {
        public override string EnglishName => "Close";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Result.Nothing;
            var save = doc.Modified ? Word("Save changes (Yes/No)") : null;
            // Only a Yes on a document that already has a path saves it; with no path, or with any
            // other answer or none at all, the document closes and its changes are lost, whereas
            // the host's prompt also offers Cancel and asks for a file name for a document never
            // saved.
            if (string.Equals(save, "Yes", StringComparison.OrdinalIgnoreCase) && doc.Path != null)
                doc.WriteFile(doc.Path, new FileWriteOptions());
            doc.Close();
            return Result.Success;
        }
    }

    internal sealed class NewCommand : HostCommand
    {
        public override string EnglishName => "New";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { RhinoDoc.NewDocument(); return Result.Success; }
    }

    internal sealed class ListCommand : HostCommand
    {
        public override string EnglishName => "List";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Result.Nothing;
            RhinoApp.WriteLine($"Document {doc.RuntimeSerialNumber}: objects");
            foreach (var o in doc.Objects)
                RhinoApp.WriteLine($"  {o.Id} {o.ObjectType} layer={doc.Layers.FullPath(doc.Layers[o.Attributes.LayerIndex])} box={o.Geometry.GetBoundingBox(true)}{(o.IsSelected(false) > 0 ? " selected" : "")}");
            RhinoApp.WriteLine("layers");
            foreach (var l in doc.Layers)
                RhinoApp.WriteLine($"  {doc.Layers.FullPath(l)} color={l.Color.R},{l.Color.G},{l.Color.B}{(l.IsVisible ? "" : " hidden")}{(l.IsLocked ? " locked" : "")}");
            RhinoApp.WriteLine("layouts");
            foreach (var p in doc.Views.GetPageViews())
                RhinoApp.WriteLine(FormattableString.Invariant($"  {p.PageName} {p.PageWidth}x{p.PageHeight}"));
            return Result.Success;
        }
    }

    internal sealed class DrawCommand : HostCommand
    {
        public override string EnglishName => "Draw";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            foreach (var line in doc?.Views.LastDrawn ?? Array.Empty<string>()) RhinoApp.WriteLine("  " + line);
            return Result.Success;
        }
    }
}
