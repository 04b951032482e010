// Stand-in for the CAD host's display (RhinoCommon's Rhino.Display): no renderer; a redraw runs
// the enabled conduits on a pipeline that records what they draw, so a run can print it.
using System.Drawing;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>
    /// PostDrawObjects is the only drawing channel this stub calls; the host's DisplayConduit
    /// offers others as well, such as CalculateBoundingBox and DrawForeground.
    /// </summary>
    public class DisplayPipeline
    {
        internal List<string> Drawn { get; } = new();

        private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        public void DrawBox(BoundingBox box, Color color, int thickness) => Drawn.Add($"box {box} {Hex(color)}");
        public void DrawDot(Point3d location, string text, Color dotColor, Color textColor) => Drawn.Add($"dot \"{text.Trim()}\" at {location} {Hex(dotColor)}");
        public void DrawPoint(Point3d point, Color color) => Drawn.Add($"point {point} {Hex(color)}");
        public void DrawLine(Point3d from, Point3d to, Color color) => Drawn.Add($"line {from} .. {to} {Hex(color)}");
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
    }

    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> EnabledConduits = new();
        private bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                lock (EnabledConduits)
                {
                    EnabledConduits.Remove(this);
                    if (value) EnabledConduits.Add(this);
                }
            }
        }

        protected virtual void PostDrawObjects(DrawEventArgs e) { }

        internal static void DrawAll(DrawEventArgs e)
        {
            DisplayConduit[] conduits;
            lock (EnabledConduits) conduits = EnabledConduits.ToArray();
            foreach (var conduit in conduits) conduit.PostDrawObjects(e);
        }
    }

    public class RhinoViewport
    {
        public bool IsPerspectiveProjection { get; internal set; } = true;
        /// <summary>
        /// Every viewport starts with this one fixed camera, whereas in the host each view's camera
        /// follows that view's own setup.
        /// </summary>
        public Point3d CameraLocation { get; private set; } = new(50, -50, 50);
        public Point3d CameraTarget { get; private set; } = new(0, 0, 0);

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraTarget = targetLocation;
            CameraLocation = cameraLocation;
        }
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new();
    }

    public class RhinoPageView : RhinoView
    {
        private readonly ViewTable _table;

        internal RhinoPageView(ViewTable table)
        {
            _table = table;
            ActiveViewport.IsPerspectiveProjection = false;
        }

        public string PageName { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }

        public void Close() => _table.Remove(this);
    }
}
