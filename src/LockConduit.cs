/*
 * A Rhino display conduit draws a box around each locked object and one name dot per user who
 * holds locks. The lock table and the mapping from remote ids to local ids are public concurrent
 * dictionaries, so other code can fill them while drawing reads them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace RhinoCollab.Plugin
{
    /// <summary>
    /// Display conduit that draws lock indicators around locked objects
    /// </summary>
    public class LockConduit : DisplayConduit
    {
        public ConcurrentDictionary<string, LockInfo> LockedObjects { get; } = new();
        /// <summary>
        /// Mapping from remote object IDs to local object GUIDs
        /// </summary>
        public ConcurrentDictionary<string, Guid> RemoteToLocal { get; set; } = new();

        /// <summary>
        /// The checks run in order and return on the first emoji the text contains, and unknown
        /// text gets the same orange used for 🟠.
        /// </summary>
        internal static System.Drawing.Color GetDrawColor(string userColor) { if (userColor.Contains("🟢")) return System.Drawing.Color.FromArgb(0, 200, 80); if (userColor.Contains("🔵")) return System.Drawing.Color.FromArgb(60, 140, 255); if (userColor.Contains("🟡")) return System.Drawing.Color.FromArgb(255, 210, 0); if (userColor.Contains("🟣")) return System.Drawing.Color.FromArgb(180, 80, 255); if (userColor.Contains("🟠")) return System.Drawing.Color.FromArgb(255, 150, 0); if (userColor.Contains("🔴")) return System.Drawing.Color.FromArgb(255, 60, 60); if (userColor.Contains("⚪")) return System.Drawing.Color.FromArgb(220, 220, 220); if (userColor.Contains("🟤")) return System.Drawing.Color.FromArgb(180, 120, 60); return System.Drawing.Color.FromArgb(255, 150, 0); }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Entries are keyed by username, and the colour comes from the first object found for
            // that user.
            var userBounds = new Dictionary<string, (BoundingBox box, Color color, string username)>();

            foreach (var kvp in LockedObjects)
            {
                var lockInfo = kvp.Value;
                // The remote mapping is tried first, then the key is parsed as a local Guid, and a
                // key that fits neither is skipped.
                if (!RemoteToLocal.TryGetValue(kvp.Key, out var localId) && !Guid.TryParse(kvp.Key, out localId)) continue;

                var rhinoObj = doc.Objects.FindId(localId);
                if (rhinoObj == null) continue;

                var drawColor = GetDrawColor(lockInfo.UserColor);
                // Passing false asks for the quick bounding box rather than the exact one.
                var bbox = rhinoObj.Geometry.GetBoundingBox(false);
                if (!bbox.IsValid) continue;

                e.Display.DrawBox(bbox, drawColor, 2);

                // BoundingBox is a struct, so Union changes only the copy in accum, and the copy
                // must be written back.
                if (userBounds.TryGetValue(lockInfo.Username, out var accum))
                {
                    accum.box.Union(bbox);
                    userBounds[lockInfo.Username] = accum;
                }
                else
                {
                    userBounds[lockInfo.Username] = (bbox, drawColor, lockInfo.Username);
                }
            }

            // Each user gets a single label placed on the union of all the objects they have
            // locked.
            foreach (var (bbox, color, username) in userBounds.Values)
            {
                var labelPt = bbox.Center;
                // The label is raised above the box by 15% of its height, so a box from Z 0 to 10
                // puts the dot at Z 11.5.
                labelPt.Z = bbox.Max.Z + (bbox.Max.Z - bbox.Min.Z) * 0.15;
                e.Display.DrawDot(labelPt, $" {username} ", color, System.Drawing.Color.White);
            }
        }
    }
}
