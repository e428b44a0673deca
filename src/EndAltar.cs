/*
 * Turns a shrine into an exit altar using a copy of the restack shrine's spawn card. SetUp renames
 * the PurchaseInteraction to the Altar's name, makes it free, and wires its purchase to disable it
 * and start a SceneExitController. Dress hides the shrine's own renderers and colliders. It then
 * adds a sigil child with a mesh parsed from an embedded OBJ, a stone-based material and a copied
 * success beam. Clients reach Dress through the OnDeserialize hook when the name token matches.
 * The assets load once and are shared by every Altar through static fields.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.EntityLogic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace EclipseAllMaps
{
    /// <summary>
    /// An exit altar with the Eclipse sigil, built from a shrine, which leaves
    /// the stage once it is used.
    /// </summary>
    internal static class EndAltar
    {
        internal const string Name = "Altar of the Eclipse";
        private const string Context = "Let your journey end";
        private const string ShrineCardAddress = "RoR2/Base/ShrineRestack/iscShrineRestack.asset";
        private const string StoneAddress = "RoR2/Base/skymeadow/matSMRock.mat";
        private const string SoulConduitAddress = "RoR2/DLC4/WakeSacrifice/SacrificeMount.prefab";

        /// <summary>Lifetime given to the success beam: long enough to read as permanent.</summary>
        private const float BeamLifetime = 1e6f;

        /// <summary>Emission colour of the sigil.</summary>
        private static readonly Color EmblemGlow = new(1.2f, 1.2f, 1.2f);

        private static InteractableSpawnCard? spawnCard;
        private static Mesh? mesh;
        private static Material[]? materials;
        private static GameObject? successBeam;

        /// <summary>
        /// A copy of the restack shrine's card with no forbidden node flags,
        /// a human-sized hull and no orienting to the floor.
        /// </summary>
        internal static InteractableSpawnCard SpawnCard
        {
            get
            {
                // The card is copied once and cached, so changing the copy's flags leaves the
                // loaded restack shrine asset untouched.
                if (!spawnCard)
                {
                    spawnCard = Object.Instantiate(Addressables.LoadAssetAsync<InteractableSpawnCard>(ShrineCardAddress).WaitForCompletion());
                    spawnCard.forbiddenFlags = 0;
                    spawnCard.hullSize = HullClassification.Human;
                    spawnCard.orientToFloor = false;
                }
                return spawnCard;
            }
        }

        internal static void Init()
        {
            // Clients dress the Altar once its name token arrives with the
            // interactable's state.
            On.RoR2.PurchaseInteraction.OnDeserialize += (orig, self, reader, initialState) =>
            {
                orig(self, reader, initialState);
                // SetUp writes this same constant as the name token, so only Altars match; later
                // state updates call this again, and Dress returns early for those.
                if (self.displayNameToken == Name)
                    Dress(self);
            };
        }

        /// <summary>
        /// Turns a spawned interactable into the Altar. Returns the controller
        /// that leaves the stage once it is bought.
        /// </summary>
        internal static SceneExitController SetUp(GameObject shrineObject)
        {
            var shrine = shrineObject.GetComponent<PurchaseInteraction>();
            // The Network setters mark these values for syncing, and the name token is what the
            // client hook keys on.
            shrine.NetworkdisplayNameToken = Name;
            shrine.NetworkcontextToken = Context;
            // CostTypeIndex.None with a cost of 0 makes the Altar free to use.
            shrine.NetworkcostType = CostTypeIndex.None;
            shrine.Networkcost = 0;

            var exit = shrineObject.AddComponent<SceneExitController>();
            // A new PurchaseEvent drops the shrine's own listeners, so buying it only starts the
            // exit; SetAvailable(false) comes first so it cannot be used twice while the exit
            // runs.
            shrine.onPurchase = new PurchaseEvent();
            shrine.onPurchase.AddListener(_ =>
            {
                shrine.SetAvailable(false);
                exit.Begin();
            });

            Dress(shrine);
            return exit;
        }

        private static void Dress(PurchaseInteraction shrine)
        {
            // The sigil child carries Name, so finding it means this shrine is already dressed.
            if (shrine.transform.Find(Name))
                return;

            LoadAssets();

            // The search includes inactive children, and it runs before the sigil is added, so the
            // sigil itself stays enabled.
            foreach (var child in shrine.GetComponentsInChildren<Renderer>(true))
                child.enabled = false;
            foreach (var collider in shrine.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;

            // Named after the interaction so the check above finds it.
            var sigil = new GameObject(Name) { layer = LayerIndex.world.intVal };
            sigil.transform.SetParent(shrine.transform, false);
            sigil.AddComponent<MeshFilter>().sharedMesh = mesh!;
            var renderer = sigil.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials!;
            // The collider shares the sigil mesh, so the sigil is what players aim at.
            sigil.AddComponent<MeshCollider>().sharedMesh = mesh!;
            // Points the collider back at the shrine's entity.
            sigil.AddComponent<EntityLocator>().entity = shrine.gameObject;

            // Copies the cached SuccessIndicator object under the sigil.
            var beam = Object.Instantiate(successBeam!, sigil.transform, false);
            var beamMain = beam.transform.Find("Beam").GetComponent<ParticleSystem>().main;
            // Together with the disabled fade and looping motes, the huge lifetime keeps the beam
            // showing for as long as the stage lasts.
            beamMain.startLifetime = BeamLifetime;
            // Turn off the beam's fade over its lifetime.
            var fade = beam.transform.Find("Beam").GetComponent<ParticleSystem>().colorOverLifetime;
            fade.enabled = false;
            var motes = beam.transform.Find("Beam/Motes").GetComponent<ParticleSystem>().main;
            motes.loop = true;
            beam.SetActive(true);

            shrine.GetComponent<Highlight>().targetRenderer = renderer;
            shrine.GetComponent<GenericDisplayNameProvider>().displayToken = Name;
        }

        private static void LoadAssets()
        {
            // The mesh doubles as the loaded flag; materials and successBeam are set in the same
            // call.
            if (mesh)
                return;

            var stone = Addressables.LoadAssetAsync<Material>(StoneAddress).WaitForCompletion();
            // The sigil uses a copy of the stone with its own texture.
            var emblem = new Material(stone);
            // LoadImage resizes this 2×2 texture to the PNG's size; Clamp stops the sigil's edges
            // from wrapping.
            var sigilTexture = new Texture2D(2, 2) { wrapMode = TextureWrapMode.Clamp };
            ImageConversion.LoadImage(sigilTexture, ReadResource("EndAltarEmblem.png"));
            emblem.mainTexture = sigilTexture;
            // The copy drops the stone's normal map and emits the sigil texture at EmblemGlow,
            // whose values above 1 make it glow.
            emblem.SetTexture("_NormalTex", null);
            emblem.SetTexture("_EmTex", sigilTexture);
            emblem.SetColor("_EmColor", EmblemGlow);

            var materialNames = new List<string>();
            using (var reader = new StreamReader(new MemoryStream(ReadResource("EndAltar.obj"))))
                mesh = LoadObj(reader, materialNames);
            // Materials follow usemtl order, one for each submesh; names starting with "emblem"
            // get the sigil copy, and all others share the plain stone material.
            materials = materialNames.ConvertAll(name => name.StartsWith("emblem") ? emblem : stone).ToArray();

            successBeam = Addressables.LoadAssetAsync<GameObject>(SoulConduitAddress)
                .WaitForCompletion().transform.Find("SuccessIndicator").gameObject;
        }

        private static byte[] ReadResource(string name)
        {
            // The resource must be embedded under exactly this name, or the null-forgiving stream
            // fails here.
            using var stream = typeof(EndAltar).Assembly.GetManifestResourceStream(name)!;
            using var result = new MemoryStream();
            stream.CopyTo(result);
            return result.ToArray();
        }

        /// <summary>
        /// Reads the embedded OBJ model: faces need position, UV and normal
        /// indices, and each usemtl line starts a new submesh.
        /// </summary>
        private static Mesh LoadObj(TextReader reader, List<string> materialNames)
        {
            // X is flipped for Unity's left-handed space; faces are wound in
            // reverse to match.
            static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var vertices = new List<Vector3>();
            var vertexUvs = new List<Vector2>();
            var vertexNormals = new List<Vector3>();
            var corners = new Dictionary<string, int>();

            // Each distinct "position/uv/normal" string becomes one vertex, with OBJ's 1-based
            // indices made 0-based: "3/5/2" first adds positions[2], uvs[4] and normals[1] at
            // index vertices.Count, and later uses return that same index.
            int Corner(string corner)
            {
                if (!corners.TryGetValue(corner, out int index))
                {
                    var parts = corner.Split('/');
                    index = corners[corner] = vertices.Count;
                    vertices.Add(positions[int.Parse(parts[0]) - 1]);
                    vertexUvs.Add(uvs[int.Parse(parts[1]) - 1]);
                    vertexNormals.Add(normals[int.Parse(parts[2]) - 1]);
                }
                return index;
            }

            var groups = new List<List<int>>();
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // A null separator splits on any whitespace and drops the empty pieces.
                var tokens = line.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
                switch (tokens.Length == 0 ? null : tokens[0])
                {
                    case "v": positions.Add(new Vector3(-Number(tokens[1]), Number(tokens[2]), Number(tokens[3]))); break;
                    case "vt": uvs.Add(new Vector2(Number(tokens[1]), Number(tokens[2]))); break;
                    case "vn": normals.Add(new Vector3(-Number(tokens[1]), Number(tokens[2]), Number(tokens[3]))); break;
                    case "usemtl":
                        materialNames.Add(tokens[1]);
                        groups.Add(new List<int>());
                        break;
                    case "f":
                        // Faces that come before any usemtl line go into a group named "stone".
                        if (groups.Count == 0)
                        {
                            materialNames.Add("stone");
                            groups.Add(new List<int>());
                        }
                        var group = groups[groups.Count - 1];
                        // Faces are split into a fan from the first corner, so a face a b c d
                        // gives the triangles a-c-b and a-d-c.
                        for (int i = 3; i < tokens.Length; i++)
                        {
                            group.Add(Corner(tokens[1]));
                            group.Add(Corner(tokens[i]));
                            group.Add(Corner(tokens[i - 1]));
                        }
                        break;
                }
            }

            var result = new Mesh { name = "EndAltar" };
            result.SetVertices(vertices);
            result.SetUVs(0, vertexUvs);
            result.SetNormals(vertexNormals);
            // Submesh i takes groups[i], which lines up with materials[i].
            result.subMeshCount = groups.Count;
            for (int i = 0; i < groups.Count; i++)
                result.SetTriangles(groups[i], i);
            // Tangents are computed last because they depend on the normals and UVs set above.
            result.RecalculateTangents();
            return result;
        }
    }
}
