using System;
using System.Collections.Concurrent;
using Rhino.Display;
using Rhino.Geometry;

namespace RhinoCollab.Plugin
{
    /// <summary>
    /// Display conduit that draws the other users' cameras: the position, a line to the target and
    /// the name, in each user's colour.
    /// </summary>
    public class CameraConduit : DisplayConduit
    {
        /// <summary>
        /// Latest camera per username.
        /// </summary>
        public ConcurrentDictionary<string, CameraData> UserCameras { get; } = new();

        public void RemoveUser(string username)
        {
            UserCameras.TryRemove(username, out _);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var camera in UserCameras.Values)
            {
                var color = LockConduit.GetDrawColor(camera.UserColor);
                var position = new Point3d(camera.PosX, camera.PosY, camera.PosZ);
                var target = new Point3d(camera.TargetX, camera.TargetY, camera.TargetZ);
                e.Display.DrawPoint(position, color);
                e.Display.DrawLine(position, target, color);
                e.Display.DrawDot(position, $" {camera.Username} ", color, System.Drawing.Color.White);
            }
        }
    }
}
