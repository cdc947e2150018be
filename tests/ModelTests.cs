/*
 * Checks the pickup pistol model and its textures as built at load, the OBJ reader's face and
 * corner handling, the normal-map red flip, and the lookup that falls back from one file name to
 * another.
 */
using System;
using System.IO;
using System.Text;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Headshot.Tests
{
    [Collection("Plugin")]
    public class ModelTests
    {
        private readonly PluginFixture _plugin;

        public ModelTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        [Fact]
        public void ThePistolIsBuiltFromTheFilesBesideTheDll()
        {
            ItemDef item = ItemCatalog.GetItemDef(Host.Deadeye);
            Assert.Same(HeadshotModel.Prefab, item.pickupModelPrefab);
            // Twenty-four vertices for twelve triangles: the same counts as the load log below.
            Assert.Equal(24, item.pickupModelPrefab.GetComponentInChildren<MeshFilter>(true).sharedMesh.vertices.Length);
            // The fixture's config asks for the upright pickup and gives a hand angle that does
            // not parse.
            Assert.Contains("model assets built: 12 triangles, 24 vertices, pickup bounds (0.10, 0.40, 0.20)", _plugin.LoadLog);
            // The fixture's "0,-90" has two parts, so it is rejected and the hand angle stays (0,
            // -90, 0).
            Assert.Contains("'0,-90' is not 'x,y,z'; keeping (0.00, -90.00, 0.00)", _plugin.LoadLog);
            // The hand bounds are the pickup's (0.10, 0.40, 0.20) with y and z swapped.
            Assert.Contains("hand bounds (0.10, 0.20, 0.40)", _plugin.LoadLog);
            Assert.Equal("texNullIcon", item.pickupIconSprite.texture.name);

            GameObject hand = HeadshotModel.HandPrefab;
            MeshRenderer renderer = hand.GetComponent<MeshRenderer>();
            // The display has exactly one renderer entry, and it points at the hand's own
            // renderer.
            Assert.Same(renderer, Assert.Single(hand.GetComponent<ItemDisplay>().rendererInfos).renderer);
            var texture = (Texture2D)renderer.sharedMaterial.GetTexture("_MainTex");
            Assert.Equal(new Color32(96, 96, 104, 255), texture.GetPixels32()[0]);
            // The fixture's config turns the red-channel fix on: 128 becomes 127.
            var normal = (Texture2D)renderer.sharedMaterial.GetTexture("_NormalTex");
            Assert.Equal(new Color32(127, 128, 255, 255), normal.GetPixels32()[0]);
        }

        [Fact]
        public void TheObjReaderTriangulatesFacesAndResolvesCorners()
        {
            HeadshotModel.ObjMeshData data = HeadshotModel.ObjReader.Parse(new[]
            {
                "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "vt 0.5 0.5", "vn 0 0 1",
                "f 1/1/1 2/1/1 3/1/1 4/1/1",
                // Counted back from the end, these are the corners of the quad again.
                "f -4/-1/-1 -2/1/1 -1/1/1",
                // Out of range: the corner falls back to the first vertex.
                "f 1/1/1 9 2/1/1",
                // Without texture and normal: other corners than those above.
                "f 1 2 3",
                "f 1 2"
            });

            // The quad 1 2 3 4 fans into (0,1,2) and (0,2,3). The negative face resolves against
            // four positions to 1, 3 and 4 with the only uv and normal, which are the same
            // corners, giving (0,2,3). Corner 9 becomes 0, so the third face is (0,0,1). The bare
            // "1 2 3" face makes new corners 4, 5 and 6. The two-corner face adds nothing.
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 0, 2, 3, 0, 0, 1, 4, 5, 6 }, data.Triangles);
            // Four textured corners plus three bare ones.
            Assert.Equal(7, data.Positions.Length);
            Assert.Equal(new Vector2(0.5f, 0.5f), data.Uvs[3]);
            // Corner 4 came from a face without normals, so its normal is zero.
            Assert.Equal(Vector3.zero, data.Normals[4]);
            // Without normal lines there are none, so the mesh recalculates them.
            Assert.Null(HeadshotModel.ObjReader.Parse(new[] { "v 0 0 0", "v 1 0 0", "v 1 1 0", "f 1 2 3" }).Normals);

            // Vertices without any face give no mesh data at all.
            Assert.Null(HeadshotModel.ObjReader.Parse(new[] { "v 0 0 0", "v 1 0 0", "v 1 1 0" }));
            // The message names the failing line counted from 1.
            FormatException bad = Assert.Throws<FormatException>(() => HeadshotModel.ObjReader.Parse(new[] { "v 0 0 0", "v 0 x 0" }));
            Assert.Contains("line 2", bad.Message);
        }

        [Fact]
        public void InvertRedChannelFlipsRedOnlyAndWantsWholePixels()
        {
            // Each group of four bytes is one pixel with red first. Only red becomes 255 minus
            // itself: 10 gives 245 and 255 gives 0.
            Assert.Equal(new byte[] { 245, 20, 30, 40, 0, 0, 0, 0 },
                HeadshotLogic.InvertRedChannel(new byte[] { 10, 20, 30, 40, 255, 0, 0, 0 }));
            // Five bytes are not a whole number of four-byte pixels.
            Assert.Throws<ArgumentException>(() => HeadshotLogic.InvertRedChannel(new byte[5]));
        }

        [Fact]
        public void AFileIsFoundUnderTheOlderNameOnlyWhenTheNewOneIsMissing()
        {
            // A fresh subfolder of the fixture's folder, so neither name exists yet and the lookup
            // returns null.
            string folder = Directory.CreateDirectory(Path.Combine(_plugin.Folder, "lookup")).FullName;
            Assert.Null(HeadshotModel.ReadBytes(folder, "HeadhunterPistol.png"));

            File.WriteAllText(Path.Combine(folder, "DeadeyePistol.png"), "older");
            // Asked for the newer name, the lookup returns the older file while only that one
            // exists.
            Assert.Equal("older", Encoding.UTF8.GetString(HeadshotModel.ReadBytes(folder, "HeadhunterPistol.png")));

            File.WriteAllText(Path.Combine(folder, "HeadhunterPistol.png"), "newer");
            // Once both files exist, the newer name wins.
            Assert.Equal("newer", Encoding.UTF8.GetString(HeadshotModel.ReadBytes(folder, "HeadhunterPistol.png")));
        }
    }
}
