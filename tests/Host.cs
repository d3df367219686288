/*
 * Starts each test's host session on a fresh temporary config folder and finds and measures its UI
 * objects; parallel test runs are switched off for the assembly, so sessions never overlap.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VanillaInventoryPlus.Tests
{
    /// <summary>Starts the example host on a config folder of the test's own.</summary>
    internal static class Host
    {
        internal static HostSession Start(params string[] with)
        {
            string dir = Path.Combine(Path.GetTempPath(), "vip-tests", Guid.NewGuid().ToString("N"));
            return new HostSession(dir, with);
        }

        /// <summary>
        /// Inactive objects are searched too; among objects with the same name an active one wins,
        /// and null comes back when none matches.
        /// </summary>
        internal static GameObject Find(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(t => t.name == name).Select(t => t.gameObject).OrderByDescending(g => g.activeInHierarchy).FirstOrDefault();

        /// <summary>The plug-in's .cfg file as saved.</summary>
        internal static string Cfg(HostSession host) => File.ReadAllText(host.Plugin.Config.ConfigFilePath);

        internal static Rect Rect(string name) => Rect(Find(name).transform);

        /// <summary>A UI object's rect in screen pixels.</summary>
        internal static Rect Rect(Transform t)
        {
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order,
            // so corners 0 and 2 give the min and max.
            return UnityEngine.Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }
    }
}
