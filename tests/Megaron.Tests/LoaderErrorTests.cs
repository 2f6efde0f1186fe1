/*
 * Checks that each loader refuses data that differs from what the plug-in expects, and that
 * start-up fails cleanly when a sound file is missing. Assets copies the plug-in's data files into
 * a fresh temporary folder and can apply one text replacement; Binary writes a binary collision
 * profile into such a folder from the JSON one. Each test first loads an unedited copy, so the
 * edit alone causes the refusal, and Refused checks both that an exception is thrown and its
 * message. Dispose deletes every folder made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Megaron.Example;
using Megaron.RoR2Mod.Runtime1310;
using UnityEngine;
using Xunit;

namespace Megaron.Tests
{
    // The loaders refuse data files that differ from what the plug-in is built for; test data are small edits of the real files.
    public class LoaderErrorTests : IDisposable
    {
        /// <summary>
        /// Every folder that Assets creates, kept so Dispose can delete it.
        /// </summary>
        readonly List<string> folders = new List<string>();

        // A copy of the plug-in's data files in a new folder, with `from` replaced by `to` in `file`.
        string Assets(string file = null, string from = null, string to = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "megaron-test-" + Guid.NewGuid().ToString("N"));
            folders.Add(dir);
            Directory.CreateDirectory(dir);
            // Only the data files named megaron_* are copied.
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "megaron_*")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            if (file != null)
            {
                string path = Path.Combine(dir, file), text = File.ReadAllText(path);
                // Asserting that the fragment is present means the replacement always changes the
                // file.
                Assert.Contains(from, text);
                File.WriteAllText(path, text.Replace(from, to));
            }
            return dir;
        }

        /// <summary>
        /// ThrowsAny also accepts exception types derived from Exception.
        /// </summary>
        static void Refused(Action load, string message) => Assert.Contains(message, Assert.ThrowsAny<Exception>(load).Message);

        [Fact]
        public void ConfigRefusesWrongVersionAndOutOfRangeDefault()
        {
            Settings("\"1.3.12\"", "\"1.3.11\"", "Expected Megaron 1.3.12 settings");
            Settings("\"shellSpeed\":180", "\"shellSpeed\":1001", "Invalid default: ShellSpeed");
        }

        void Settings(string from, string to, string message)
        {
            string dir = Assets("megaron_settings.json", from, to);
            // The feature plan is loaded from the same folder first; Initialize then reads the
            // edited settings file.
            MegaronFeatures.Load(dir);
            Refused(() => MegaronConfig.Initialize(new ConfigFile(Path.Combine(dir, "test.cfg")), dir), message);
        }

        [Fact]
        public void PlansRefuseInvalidData()
        {
            MegaronFeatures.Load(Assets());
            Refused(() => MegaronFeatures.Load(Assets("megaron_features.json", "\"antiAirRange\":200", "\"antiAirRange\":199")), "Invalid Megaron feature plan");
            MegaronFxPlan.Load(Assets());
            Refused(() => MegaronFxPlan.Load(Assets("megaron_fx.json", "\"teleportDelay\":0", "\"teleportDelay\":0.1")), "Teleport movement must be instant");
            MegaronCorePlan.Load(Assets());
            Refused(() => MegaronCorePlan.Load(Assets("megaron_core.json", "\"countdownSeconds\":50", "\"countdownSeconds\":49")), "Invalid Megaron meltdown plan");
        }

        [Fact]
        public void HullGeometryRefusesBadProfiles()
        {
            string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "megaron_collision_profile.json"));
            var profile = JsonUtility.FromJson<MegaronCollisionProfile>(json);
            MegaronHullGeometry.Load(Assets());
            // A different model hash no longer matches the model file.
            Refused(() => MegaronHullGeometry.Load(Assets("megaron_collision_profile.json", profile.modelSha256, new string('0', 64))), "does not match megaron_model.bin");
            Refused(() => MegaronHullGeometry.Load(Assets("megaron_collision_profile.json", "\"triangles\":[0,", "\"triangles\":[8,")), "Invalid damage vertex index");
            // Cutting the JSON before its last piece leaves two pieces, below the minimum of
            // three.
            string twoPieces = json.Substring(0, json.LastIndexOf(",\n{\"part\"", StringComparison.Ordinal)) + "]}";
            Refused(() => MegaronHullGeometry.Load(Assets("megaron_collision_profile.json", json, twoPieces)), "Expected 3 to 160");
            // The binary profile, written from the JSON one, is taken before it.
            MegaronHullGeometry.Load(Binary(profile));
            Refused(() => MegaronHullGeometry.Load(Binary(profile, count: 2)), "Invalid collision piece count");
            Refused(() => MegaronHullGeometry.Load(Binary(profile, trailing: 1)), "trailing data");
        }

        string Binary(MegaronCollisionProfile p, int? count = null, int trailing = 0)
        {
            string dir = Assets();
            using var w = new BinaryWriter(File.Create(Path.Combine(dir, "megaron_collision_profile.bin")));
            // A fixed four-byte tag, then format version 1.
            w.Write(0x5043474Du); w.Write(1);
            // The model hash is written as raw bytes.
            w.Write(Convert.FromHexString(p.modelSha256));
            w.Write(count ?? p.pieces.Length);
            foreach (var piece in p.pieces)
            {
                // Each piece's part is stored as its index among the three names.
                w.Write((byte)Array.IndexOf(new[] { "tankbase", "turretbase", "gun" }, piece.part));
                // The vertex and triangle counts come first, then the vertex floats, then the
                // triangle indices.
                w.Write(piece.vertices.Length); w.Write(piece.triangles.Length);
                foreach (var v in piece.vertices) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                foreach (int t in piece.triangles) w.Write(t);
            }
            // Extra zero bytes after the last piece, which the loader must reject.
            w.Write(new byte[trailing]);
            return dir;
        }

        // A copy of the plug-in folder without one sound: the start stops there and leaves no half-built survivor in the catalog.
        [Fact]
        public void MissingCueRegistersNoSurvivor()
        {
            string dir = Assets();
            // Every file in the output folder and its subfolders is copied, except TankYaw.wav.
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != "TankYaw.wav"))
            {
                string to = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
            Assert.Contains("not in the catalog", Assert.Throws<InvalidOperationException>(() => new MegaronHost(dir, Path.Combine(dir, "config"))).Message);
            // The missing file's error is recorded in StandInLoop.Errors.
            Assert.Contains(StandInLoop.Errors, e => e is FileNotFoundException f && f.FileName.EndsWith("TankYaw.wav"));
        }

        public void Dispose() { foreach (var d in folders) Directory.Delete(d, true); }
    }
}
