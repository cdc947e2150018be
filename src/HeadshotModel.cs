using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace Headshot
{
    // The pistol the player holds (3D model + texture). The model is parsed from the Wavefront OBJ
    // shipped with the plugin (HeadhunterPistol.obj) and rebuilt into a Unity mesh, with tangents
    // recomputed on load (and normals too when the OBJ carries none).
    public static class HeadshotModel
    {
        public const string ModelFileName = "HeadhunterPistol.obj";
        public const string TextureFileName = "HeadhunterPistol.png";
        public const string NormalMapFileName = "HeadhunterPistolNormal.png";

        private const string TemplateMaterialAddress = "RoR2/Base/Crowbar/matCrowbar.mat";

        private const float ModelScale = 1f;

        // Reads a shipped attachment by name, if it exists: first from the assembly's embedded
        // resources, then from the file next to the loaded plugin assembly.
        public static byte[] ReadBytes(string directory, string name)
        {
            // Embedded resources take precedence, so a file on disk is read only when the assembly
            // carries no resource of that name.
            using (var resource = typeof(HeadshotModel).Assembly.GetManifestResourceStream(name))
            {
                if (resource != null)
                {
                    var copy = new MemoryStream();
                    resource.CopyTo(copy);
                    return copy.ToArray();
                }
            }

            string path = FileIn(directory, name);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        // Where the asset file should live: the current file name first, then the legacy
        // name that uses "Deadeye" in place of "Headhunter".
        public static string FileIn(string directory, string name)
        {
            string modPath = Path.Combine(directory, name);
            string legacyPath = Path.Combine(directory, name.Replace("Headhunter", "Deadeye"));
            // The legacy file is chosen only when the current name is absent and the legacy one
            // exists. Otherwise the current path is returned even if nothing is there, and the
            // caller checks for existence.
            return !File.Exists(modPath) && File.Exists(legacyPath) ? legacyPath : modPath;
        }

        // Flips the normal map's red channel. Off by default: the normal map is handed to the
        // material untouched, exactly as shipped.
        public static bool NormalMapRedFix { get; set; } = false;

        // The pickup-model prefab built by Build, or null until then.
        private static GameObject _prefab;
        public static GameObject Prefab => _prefab;

        // The hand display prefab built by BuildHandPrefab, or null until then.
        private static GameObject _handPrefab;
        public static GameObject HandPrefab => _handPrefab;

        // Rotation applied to the pickup mesh, in Euler degrees.
        public static Vector3 PickupEuler { get; set; } = new Vector3(0f, -90f, 0f);

        // Rotation applied to the hand mesh, in Euler degrees.
        public static Vector3 HandEuler { get; set; } = new Vector3(0f, -90f, 0f);

        public static Vector3 HandLocalScale { get; set; } = new Vector3(1.05f, 1.05f, 1.05f);

        // Cached in-memory geometry built by EnsureAssets; reused by both prefabs so the model
        // is parsed exactly once.
        private static Mesh _mesh;
        private static Mesh _handMesh;
        private static Material _material;

        // ---------- Geometry ----------

        public sealed class ObjMeshData
        {
            public Vector3[] Positions;
            public Vector2[] Uvs;
            public Vector3[] Normals;
            public int[] Triangles;
        }

        // Wavefront OBJ: v / vn / vt lines, and faces with one or more corners, each "v/vt/vn"
        // (negative indices count back from the end). Faces are fan-triangulated. Every unique
        // v/vt/vn combination becomes its own vertex, so distinct UVs and normals stay intact.
        public static class ObjReader
        {
            public static ObjMeshData Read(string path)
            {
                return Parse(File.ReadAllLines(path));
            }

            public static ObjMeshData Parse(string[] lines)
            {
                var positions = new List<Vector3>();
                var uvs = new List<Vector2>();
                var normals = new List<Vector3>();
                var triangles = new List<int>();

                // One output vertex per distinct corner string — a vertex shared between faces
                // with different normals or UVs would smooth and blur across the crease.
                var vertexMap = new Dictionary<string, int>();
                var outPositions = new List<Vector3>();
                var outUvs = new List<Vector2>();
                var outNormals = new List<Vector3>();

                for (int line = 0; line < lines.Length; line++)
                {
                    string raw = lines[line];
                    // A line shorter than two characters can't hold a keyword and a value. Comment
                    // lines and unknown keywords fall through the switch.
                    if (raw.Length < 2)
                    {
                        continue;
                    }

                    var parts = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    {
                        continue;
                    }

                    switch (parts[0])
                    {
                        case "v":
                            // A "v" line needs at least three values. A shorter line throws an
                            // index exception, which EnsureAssets catches and logs. Extra values
                            // on the line are ignored.
                            positions.Add(new Vector3(ParseFloat(parts[1], line), ParseFloat(parts[2], line), ParseFloat(parts[3], line)));
                            break;
                        case "vn":
                            normals.Add(new Vector3(ParseFloat(parts[1], line), ParseFloat(parts[2], line), ParseFloat(parts[3], line)));
                            break;
                        case "vt":
                            // Only u and v are read; a third texture coordinate is ignored.
                            uvs.Add(new Vector2(ParseFloat(parts[1], line), ParseFloat(parts[2], line)));
                            break;
                        case "f":
                            AddFace(parts, positions, uvs, normals, vertexMap, outPositions, outUvs, outNormals, triangles, line);
                            break;
                    }
                }

                // Null means no face produced a triangle. Vertex data without faces counts as
                // empty.
                if (triangles.Count == 0)
                {
                    return null;
                }

                return new ObjMeshData
                {
                    Positions = outPositions.ToArray(),
                    Uvs = outUvs.ToArray(),
                    // A file without normal lines gives none, so the mesh recalculates them
                    // rather than being lit with zero vectors.
                    Normals = normals.Count > 0 ? outNormals.ToArray() : null,
                    Triangles = triangles.ToArray()
                };
            }

            private static void AddFace(string[] parts, List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals,
                Dictionary<string, int> vertexMap, List<Vector3> outPositions, List<Vector2> outUvs, List<Vector3> outNormals,
                List<int> triangles, int lineNumber)
            {
                // parts[0] is the "f" keyword, so the corner count excludes it. Faces with fewer
                // than three corners add nothing.
                int corners = parts.Length - 1;
                if (corners < 3)
                {
                    return;
                }

                var outIndices = new int[corners];
                for (int i = 0; i < corners; i++)
                {
                    outIndices[i] = ResolveCorner(parts[i + 1], positions, uvs, normals, vertexMap, outPositions, outUvs, outNormals, lineNumber);
                }

                // Fan triangulation around the first corner: a quad a b c d gives (a,b,c) and
                // (a,c,d). A face with n corners gives n-2 triangles, which is only correct for
                // convex faces.
                for (int i = 1; i + 1 < corners; i++)
                {
                    triangles.Add(outIndices[0]);
                    triangles.Add(outIndices[i]);
                    triangles.Add(outIndices[i + 1]);
                }
            }

            private static int ResolveCorner(string token, List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals,
                Dictionary<string, int> vertexMap, List<Vector3> outPositions, List<Vector2> outUvs, List<Vector3> outNormals,
                int lineNumber)
            {
                string[] fields = token.Split('/');
                int positionIndex = ResolveIndex(fields[0], positions.Count);
                int uvIndex = fields.Length > 1 ? ResolveIndex(fields[1], uvs.Count) : -1;
                int normalIndex = fields.Length > 2 ? ResolveIndex(fields[2], normals.Count) : -1;

                // A corner whose position can't be resolved is pointed at output vertex 0 rather
                // than rejected, so the face is still emitted.
                if (positionIndex < 0)
                {
                    return 0;
                }

                // The key is built from the resolved zero-based indices, not the raw text. A
                // corner written with a negative index and one written with the matching positive
                // index therefore share one vertex. A missing, zero or out-of-range UV or normal
                // index becomes -1 in the key.
                string key = positionIndex + "|" + uvIndex + "|" + normalIndex;
                if (vertexMap.TryGetValue(key, out int existing))
                {
                    return existing;
                }

                int created = outPositions.Count;
                outPositions.Add(positions[positionIndex]);
                outUvs.Add(uvIndex >= 0 ? uvs[uvIndex] : Vector2.zero);
                outNormals.Add(normalIndex >= 0 ? normals[normalIndex] : Vector3.zero);
                vertexMap[key] = created;
                return created;
            }

            private static int ResolveIndex(string field, int count)
            {
                if (string.IsNullOrEmpty(field))
                {
                    return -1;
                }

                if (!int.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw))
                {
                    return -1;
                }

                // OBJ indices are 1-based, so 1 maps to 0. Zero and anything past the end resolve
                // to -1.
                if (raw > 0 && raw - 1 < count)
                {
                    return raw - 1;
                }

                if (raw < 0)
                {
                    // Negative indices count back from the current list length. With 10 positions
                    // read so far, -1 resolves to 9 and -10 to 0, while -11 resolves to -1.
                    int resolved = count + raw;
                    return resolved >= 0 && resolved < count ? resolved : -1;
                }

                return -1;
            }

            private static float ParseFloat(string value, int lineNumber)
            {
                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
                {
                    throw new FormatException($"Bad number '{value}' on OBJ line {lineNumber + 1}");
                }

                return result;
            }
        }

        private static bool EnsureAssets(ManualLogSource logger)
        {
            // Geometry + material are cached so both prefabs share the same meshes.
            if (_mesh != null && _handMesh != null && _material != null)
            {
                return true;
            }

            try
            {
                // Files are looked up beside the plugin's own DLL, not the game's working
                // directory.
                string directory = Path.GetDirectoryName(typeof(HeadshotModel).Assembly.Location);
                byte[] objBytes = ReadBytes(directory, ModelFileName);
                if (objBytes == null)
                {
                    logger.LogWarning("[Headhunter] HeadhunterPistol.obj not found next to Headhunter.dll; the pickup will have no 3D model.");
                    return false;
                }

                // Carriage returns are stripped first so files with Windows line endings split
                // cleanly. A trailing "\r" would stay glued to the last token of each line and
                // make float parsing fail.
                var lines = Encoding.UTF8.GetString(objBytes).Replace("\r", string.Empty).Split('\n');
                var data = ObjReader.Parse(lines);
                if (data == null || data.Triangles.Length == 0)
                {
                    logger.LogError("[Headhunter] HeadhunterPistol.obj contained no usable geometry.");
                    return false;
                }

                // Built twice: once with the pickup orientation, once with the hand one. Both are
                // recentred and scale-applied at build time (so the prefabs need no root scale),
                // normals rotated with the geometry, and tangents recomputed.
                var mesh = BuildMesh(data, PickupEuler);
                if (mesh == null)
                {
                    return false;
                }

                var material = BuildMaterial(directory, logger);
                if (material == null)
                {
                    Object.Destroy(mesh);
                    return false;
                }

                // The pickup mesh and material are cached before the hand mesh is built. The fast
                // path at the top of this method requires all three fields to be set.
                _mesh = mesh;
                _material = material;
                _handMesh = BuildMesh(data, HandEuler);
                if (_handMesh == null)
                {
                    Object.Destroy(mesh);
                    return false;
                }

                // Both prefabs are built from the same parsed data, so one parse serves both
                // orientations.
                logger.LogInfo($"[Headhunter] model assets built: {data.Triangles.Length / 3} triangles, " +
                          $"{data.Positions.Length} vertices, " +
                          $"pickup bounds {mesh.bounds.size} (euler {PickupEuler}), " +
                          $"hand bounds {_handMesh.bounds.size} (euler {HandEuler}), " +
                          $"material '{material.shader.name}'");
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError($"[Headhunter] model assets failed: {ex}");
                return false;
            }
        }

        // Pickup prefab (CreatePickup's model): a container at identity scale holding the mesh
        // child. The mesh is recentred at build time, so the pickup's own spin always turns the
        // pistol about its own middle whatever the OBJ's origin is.
        public static GameObject Build(ManualLogSource logger)
        {
            // Built once; later calls return the cached prefab without touching the assets again.
            if (_prefab != null)
            {
                return _prefab;
            }

            if (!EnsureAssets(logger))
            {
                return null;
            }

            try
            {
                var root = new GameObject("DeadeyePickupModel");
                var model = new GameObject("mdlDeadeyePistol");
                model.transform.SetParent(root.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = _mesh;
                model.AddComponent<MeshRenderer>().sharedMaterial = _material;

                // The clone is the object handed to callers. Network registration is off, so it
                // exists only as a local model template.
                _prefab = CreateHiddenPrefab(root, "HeadshotDeadeyePickupPrefab");
                logger.LogInfo($"[Headhunter] pickup model prefab ready: parent '{_prefab.transform.parent.name}', " +
                          $"activeSelf {_prefab.activeSelf}, activeInHierarchy {_prefab.activeInHierarchy}");
                return _prefab;
            }
            catch (Exception ex)
            {
                logger.LogError($"[Headhunter] pickup model build failed: {ex}");
                return null;
            }
        }

        // Held display (ItemDisplayRuleSet.AddDisplayRule's prefab). The ItemDisplay marks its
        // renderers so the rule system shows them on the character model. Built once and cached.
        public static GameObject BuildHandPrefab(ManualLogSource logger)
        {
            // Cached like the pickup prefab. A failed build leaves the field null, so the next
            // call tries again.
            if (_handPrefab != null)
            {
                return _handPrefab;
            }

            if (!EnsureAssets(logger))
            {
                return null;
            }

            try
            {
                var hand = new GameObject("DeadeyeHandModel");
                hand.AddComponent<MeshFilter>().sharedMesh = _handMesh;
                hand.AddComponent<MeshRenderer>().sharedMaterial = _material;
                // Elite recoloring is turned off, so the pistol keeps its own material on elite
                // characters.
                var itemDisplay = hand.AddComponent<ItemDisplay>();
                itemDisplay.canBeEliteRecolored = false;
                // No extra objects to hide on death.
                itemDisplay.hideOnDeathObjects = Array.Empty<GameObject>();
                FillRendererInfos(itemDisplay);
                _handPrefab = CreateHiddenPrefab(hand, "HeadshotDeadeyeHandPrefab");
                logger.LogInfo($"[Headhunter] hand display prefab ready: parent '{_handPrefab.transform.parent.name}', " +
                          $"activeSelf {_handPrefab.activeSelf}, activeInHierarchy {_handPrefab.activeInHierarchy}");
                return _handPrefab;
            }
            catch (Exception ex)
            {
                logger.LogError($"[Headhunter] hand display prefab build failed: {ex}");
                return null;
            }
        }

        // Clones the source into a prefab without network registration, then deactivates and
        // destroys the temporary source object.
        private static GameObject CreateHiddenPrefab(GameObject source, string name)
        {
            try
            {
                return PrefabAPI.InstantiateClone(source, name, registerNetwork: false);
            }
            finally
            {
                // This runs whether or not the clone succeeds, so a failed build never leaves the
                // source object in the scene.
                if (source != null)
                {
                    // Don't leave the temporary build source active in the scene; the clone is
                    // the asset used from here on.
                    source.SetActive(false);
                    Object.Destroy(source);
                }
            }
        }

        public static void FillRendererInfos(ItemDisplay itemDisplay)
        {
            if (itemDisplay == null)
            {
                return;
            }

            // includeInactive means renderers on disabled children are still registered with the
            // display.
            MeshRenderer[] modelRenderers = itemDisplay.GetComponentsInChildren<MeshRenderer>(includeInactive: true);
            var infos = new CharacterModel.RendererInfo[modelRenderers.Length];
            for (int i = 0; i < modelRenderers.Length; i++)
            {
                // Each renderer keeps its current shared material as the default. It casts shadows
                // and is hidden when the character dies.
                infos[i] = new CharacterModel.RendererInfo
                {
                    renderer = modelRenderers[i],
                    defaultMaterial = modelRenderers[i].sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = true,
                    ignoresMaterialOverrides = false
                };
            }

            itemDisplay.rendererInfos = infos;
        }

        private static Mesh BuildMesh(ObjMeshData data, Vector3 euler)
        {
            var positions = (Vector3[])data.Positions.Clone();
            var normals = data.Normals != null ? (Vector3[])data.Normals.Clone() : null;

            // Axis-aligned bounding box of the raw positions; its middle becomes the new origin.
            // For example, x spanning -2 to 6 gives a centre of 2, so the mesh then spans -4 to 4.
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (var position in positions)
            {
                min = Vector3.Min(min, position);
                max = Vector3.Max(max, position);
            }

            var center = (min + max) * 0.5f;
            var rotation = Quaternion.Euler(euler);
            // The scale is applied here, to the vertices themselves, so the prefab roots (pickup,
            // hand) need no root scale at all.
            for (int i = 0; i < positions.Length; i++)
            {
                // The order is translate to the centre, then scale, then rotate. Rotation
                // therefore happens about the mesh's own middle, and the result stays centred on
                // the origin.
                positions[i] = rotation * ((positions[i] - center) * ModelScale);
            }

            // Normals are rotated only when there is exactly one per vertex, so they turn together
            // with the geometry. Parse fills one entry per output vertex when the file has normal
            // lines, using a zero vector where a corner has no normal, and none otherwise.
            if (normals != null && normals.Length == positions.Length)
            {
                for (int i = 0; i < normals.Length; i++)
                {
                    normals[i] = rotation * normals[i];
                }
            }

            var mesh = new Mesh
            {
                name = "mdlDeadeyePistol",
                // Fits the model's vertex count; the 16-bit ceiling is 65 535 vertices.
                indexFormat = positions.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = positions,
                uv = data.Uvs,
                triangles = data.Triangles
            };

            // The same length check decides whether the parsed normals are used or Unity
            // recalculates them from the triangles.
            if (normals != null && normals.Length == positions.Length)
            {
                mesh.normals = normals;
            }
            else
            {
                mesh.RecalculateNormals();
            }

            // A failure to build tangents is only logged. The mesh is still returned, so normal
            // mapping may look wrong, but the model still shows.
            try
            {
                mesh.RecalculateTangents();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Headhunter] could not build tangents for the pistol mesh: {ex.Message}");
            }

            // Bounds are recalculated last so they reflect the recentred, scaled and rotated
            // vertices.
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material BuildMaterial(string directory, ManualLogSource logger)
        {
            Material template = null;
            try
            {
                // WaitForCompletion blocks the calling thread until the Addressables load
                // finishes. A load exception is logged, and the fallback material is used instead.
                template = Addressables.LoadAssetAsync<Material>(TemplateMaterialAddress).WaitForCompletion();
            }
            catch (Exception ex)
            {
                logger.LogWarning($"[Headhunter] template material '{TemplateMaterialAddress}' failed to load: {ex.Message}");
            }

            // Copy the template, so the vanilla shared material is left untouched.
            var material = template != null ? new Material(template) : BuildFallbackMaterial(logger);

            // Null here means both the template and the fallback shader failed. EnsureAssets then
            // destroys the pickup mesh and gives up.
            if (material == null)
            {
                return null;
            }

            material.name = "matDeadeyePistol";

            byte[] texBytes = ReadBytes(directory, TextureFileName);
            if (texBytes != null)
            {
                try
                {
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // decoded image. The true flag reserves a mip chain.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (texture.LoadImage(texBytes))
                    {
                        texture.name = "texDeadeyePistol";
                        texture.filterMode = FilterMode.Bilinear;
                        // Clamp keeps texels from one edge of the atlas from wrapping into the
                        // opposite edge at UV borders.
                        texture.wrapMode = TextureWrapMode.Clamp;
                        // Apply uploads the pixel data, and the mip levels, to the GPU. The
                        // texture is not usable by the material until then.
                        texture.Apply(updateMipmaps: true);
                        material.SetTexture("_MainTex", texture);
                        logger.LogInfo($"[Headhunter] pistol texture loaded ({texture.width}x{texture.height})");
                    }
                    else
                    {
                        logger.LogWarning("[Headhunter] pistol texture could not be decoded.");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning($"[Headhunter] pistol texture load failed: {ex.Message}");
                }
            }
            else
            {
                logger.LogWarning($"[Headhunter] {TextureFileName} not found; the pistol will use a flat material.");
            }

            byte[] normalBytes = ReadBytes(directory, NormalMapFileName);
            if (normalBytes != null)
            {
                try
                {
                    // Linear, so sampling doesn't gamma-convert the stored normal vectors.
                    var normal = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear: true);
                    if (normal.LoadImage(normalBytes))
                    {
                        normal.name = "texDeadeyePistolNormal";
                        normal.filterMode = FilterMode.Bilinear;
                        normal.wrapMode = TextureWrapMode.Clamp;

                        // When switched on, every red value is flipped (green, blue and alpha
                        // are kept).
                        if (NormalMapRedFix)
                        {
                            InvertRedChannel(normal);
                        }

                        normal.Apply(updateMipmaps: true);

                        // HGStandard names the map _NormalTex; Standard uses _BumpMap.
                        if (material.HasProperty("_NormalTex"))
                        {
                            material.SetTexture("_NormalTex", normal);
                            if (material.HasProperty("_BumpScale"))
                            {
                                material.SetFloat("_BumpScale", 1f);
                            }

                            if (material.HasProperty("_NormalStrength"))
                            {
                                material.SetFloat("_NormalStrength", 1f);
                            }

                            logger.LogInfo($"[Headhunter] pistol normal map loaded ({normal.width}x{normal.height})");
                        }
                        else if (material.HasProperty("_BumpMap"))
                        {
                            material.SetTexture("_BumpMap", normal);
                            logger.LogInfo($"[Headhunter] pistol normal map loaded ({normal.width}x{normal.height})");
                        }
                        else
                        {
                            logger.LogWarning("[Headhunter] the material has no normal map property; the normal map is ignored.");
                        }
                    }
                    else
                    {
                        logger.LogWarning("[Headhunter] pistol normal map could not be decoded.");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning($"[Headhunter] pistol normal map load failed: {ex.Message}");
                }
            }

            // These overwrite the template's own values, but only on shaders that expose the
            // property. Other shaders keep their defaults.
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0.65f);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.45f);
            }

            return material;
        }

        // A plain HGStandard material, used when the template material can't be loaded.
        private static Material BuildFallbackMaterial(ManualLogSource logger)
        {
            try
            {
                // This is only reached when the template material is missing. The shader load also
                // blocks until it completes.
                AsyncOperationHandle<Shader> request = LegacyResourcesAPI.LoadAsync<Shader>("Shaders/Deferred/HGStandard");
                Shader shader = request.WaitForCompletion();
                if (shader == null)
                {
                    logger.LogWarning("[Headhunter] HGStandard shader could not be loaded.");
                    return null;
                }

                return new Material(shader);
            }
            catch (Exception ex)
            {
                logger.LogWarning($"[Headhunter] fallback material failed: {ex.Message}");
                return null;
            }
        }

        private static void InvertRedChannel(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            if (pixels == null || pixels.Length == 0)
            {
                return;
            }

            // Each Color32 is four bytes in R, G, B, A order, so the buffer holds pixel count × 4
            // bytes. For a 512×512 image that is 1,048,576 bytes.
            byte[] bytes = MemoryMarshal.AsBytes(pixels.AsSpan()).ToArray();
            byte[] fixedBytes = HeadshotLogic.InvertRedChannel(bytes);
            // The result is copied back over the same pixel array and written to the texture. It
            // is not uploaded until the caller's Apply.
            MemoryMarshal.Cast<byte, Color32>(fixedBytes).CopyTo(pixels);
            texture.SetPixels32(pixels);
        }
    }
}
