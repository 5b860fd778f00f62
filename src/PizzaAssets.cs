/*
 * Builds the pizza item entirely at runtime and registers it with Lethal Lib. Build assembles the
 * networked prefab, the item definition, the embedded textures and the loose WAV sounds. Register
 * then lists that definition as scrap and as a shop item, so it must run after Build. LateSetup
 * runs once a StartOfRound exists and reuses resources from vanilla items: pick-up and drop
 * sounds, an audio mixer group, and an opaque HDRP/Lit material that is cloned into one shared
 * pizza material. Every loader logs a failure and returns null rather than throwing, so a missing
 * file only loses that one asset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.Audio;

namespace PoisonMysteryPizza
{
    // Builds everything in code: the pizza model, its textures, its sounds, and the
    // Lethal Lib registrations. The model's material is cloned from a vanilla prop in
    // LateSetup once a round is available.
    internal static class PizzaAssets
    {
        /// <summary>
        /// Used both as the in-game item name and as the scan node header, so the two always match.
        /// </summary>
        public const string ItemName = "Poison mystery pizza";

        /// <summary>
        /// Null until Build runs; ApplyValueRange and LateSetup check for that and return early,
        /// while Register assumes Build has already run.
        /// </summary>
        public static Item ItemDef;
        public static GameObject Prefab;

        // Sound effects. Null if the file could not be found or decoded; the game runs without them.
        public static AudioClip Chimp;      // shrink
        /// <summary>
        /// Like Chimp, each of these is set by LoadSound at the end of Build and stays null when
        /// its WAV is missing or holds no audio frames.
        /// </summary>
        public static AudioClip TinyScream; // dying while shrunk
        public static AudioClip Regrow;     // grow back
        public static AudioClip YeahBaby;   // heal
        public static AudioClip Barf;       // poison

        /// <summary>
        /// Created in Build; _texture is only applied later, when LateSetup builds the material.
        /// </summary>
        private static Mesh _mesh;
        private static Texture2D _texture;
        /// <summary>
        /// Shared across LateSetup calls; once set, later calls reuse it even if a different donor
        /// material would now be found.
        /// </summary>
        private static Material _material;
        /// <summary>
        /// Only controls the one-time info log in LateSetup, not whether the setup work runs.
        /// </summary>
        private static bool _lateSetupDone;

        /// <summary>
        /// The prefab and its components come first because ItemDef.spawnPrefab and the PhysicsProp
        /// need them; ItemDef is filled before the PhysicsProp so the prop can point at it; sounds
        /// load last from files next to the plugin DLL.
        /// </summary>
        public static void Build(string pluginDllPath)
        {
            _mesh = BuildMesh();
            _texture = LoadTexture("pizza.png", mipmaps: true);

            Prefab = NetworkPrefabs.CreateNetworkPrefab("PoisonMysteryPizzaItem");
            Prefab.layer = 6;
            Prefab.tag = "PhysicsProp";

            MeshFilter mf = Prefab.AddComponent<MeshFilter>();
            mf.sharedMesh = _mesh;
            // Gets no material here; LateSetup assigns the shared material once a round exists.
            MeshRenderer mr = Prefab.AddComponent<MeshRenderer>();

            // A box collider around the pizza: 344 mm square and 54 mm high, centred at y = 0.017.
            BoxCollider box = Prefab.AddComponent<BoxCollider>();
            // The centre plus or minus half the size gives a vertical span from y = -0.01 to y =
            // 0.044.
            box.center = new Vector3(0f, 0.017f, 0f);
            box.size = new Vector3(0.344f, 0.054f, 0.344f);

            AudioSource source = Prefab.AddComponent<AudioSource>();
            // Plays nothing on spawn; as a fully 3D source it fades linearly from full volume at 1
            // m to silence at 14 m, with no Doppler pitch shift.
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 14f;
            source.dopplerLevel = 0f;

            // A scan node so the pizza shows up on the suit's scanner like other scrap.
            GameObject node = new GameObject("ScanNode") { layer = 22 };
            // Passing false keeps the local position set below relative to the prefab instead of
            // preserving a world position.
            node.transform.SetParent(Prefab.transform, false);
            node.transform.localPosition = new Vector3(0f, 0.017f, 0f);
            // This collider is larger than the pickup box so the scanner can hit the pizza more
            // easily than a hand can.
            node.AddComponent<BoxCollider>().size = new Vector3(0.45f, 0.3f, 0.45f);
            ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = ItemName;
            scan.subText = "Value: ";
            scan.maxRange = 13;
            scan.minRange = 1;
            scan.requiresLineOfSight = true;
            scan.nodeType = 2;
            scan.creatureScanID = -1;

            ItemDef = ScriptableObject.CreateInstance<Item>();
            ItemDef.name = "PoisonMysteryPizza";
            ItemDef.hideFlags = HideFlags.HideAndDontSave;
            ItemDef.itemName = ItemName;
            ItemDef.itemId = 7300420;
            ItemDef.isScrap = true;
            // Read once here, so later changes to Price do not reach creditsWorth until Build runs
            // again.
            ItemDef.creditsWorth = PizzaConfig.Price.Value;
            // The game shows (weight - 1) * 105 pounds, so this converts WeightLb into that scale.
            ItemDef.weight = 1f + Mathf.Max(0f, PizzaConfig.WeightLb.Value) / 105f;
            ItemDef.twoHanded = false;
            ItemDef.twoHandedAnimation = false;
            ItemDef.canBeGrabbedBeforeGameStart = true;
            ItemDef.itemSpawnsOnGround = true;
            ItemDef.isConductiveMetal = false;
            ItemDef.requiresBattery = false;
            ItemDef.holdButtonUse = false;
            ItemDef.syncUseFunction = false;
            ItemDef.syncGrabFunction = false;
            ItemDef.syncDiscardFunction = false;
            ItemDef.saveItemVariable = false;
            ItemDef.allowDroppingAheadOfPlayer = true;
            ItemDef.highestSalePercentage = 80;
            ItemDef.grabAnim = "";
            ItemDef.restingRotation = Vector3.zero;
            ItemDef.verticalOffset = 0.01f;
            // The fallback vectors equal the config defaults, so a malformed setting behaves like
            // an untouched one.
            ItemDef.positionOffset = PizzaConfig.ParseVector(PizzaConfig.HeldPositionOffset.Value, new Vector3(0.02f, 0.1f, -0.1f));
            ItemDef.rotationOffset = PizzaConfig.ParseVector(PizzaConfig.HeldRotationOffset.Value, new Vector3(-90f, 0f, 0f));
            ItemDef.toolTips = new[] { "Eat pizza : [LMB]" };
            ItemDef.spawnPositionTypes = new List<ItemGroup>();
            ItemDef.spawnPrefab = Prefab;
            // Sets minValue and maxValue from the configured range, using 0.4 as the multiplier.
            ApplyValueRange(0.4f);

            // The item's icon, shown in the inventory slots.
            Texture2D hudIcon = LoadTexture("hudicon.png", mipmaps: false);
            // When the icon fails to load, itemIcon is left unset and the item still builds.
            if (hudIcon != null)
            {
                // The sprite covers the whole texture, pivots at its centre and uses 100 pixels
                // per unit.
                Sprite icon = Sprite.Create(hudIcon, new Rect(0f, 0f, hudIcon.width, hudIcon.height), new Vector2(0.5f, 0.5f), 100f);
                icon.name = "PoisonMysteryPizzaIcon";
                icon.hideFlags = HideFlags.HideAndDontSave;
                ItemDef.itemIcon = icon;
            }

            // PhysicsProp carries the GrabbableObject behaviour, so this works both carried and on the ground.
            PhysicsProp prop = Prefab.AddComponent<PhysicsProp>();
            // Links the behaviour to the item definition built above and makes the MeshRenderer
            // its main renderer.
            prop.itemProperties = ItemDef;
            prop.grabbable = true;
            prop.grabbableToEnemies = true;
            prop.mainObjectRenderer = mr;

            // GetDirectoryName returns null for a root path, so that case falls back to the
            // current directory.
            string pluginDir = Path.GetDirectoryName(pluginDllPath) ?? ".";
            Chimp = LoadSound(pluginDir, "chimp.wav");
            TinyScream = LoadSound(pluginDir, "TinyScream.wav");
            Regrow = LoadSound(pluginDir, "ohhellyeahglrop.wav");
            YeahBaby = LoadSound(pluginDir, "yeahbaby.wav");
            Barf = LoadSound(pluginDir, "barf.wav");
        }

        /// <summary>
        /// Reads ItemDef and the config, so Build and PizzaConfig.Bind must both have run first.
        /// </summary>
        public static void Register()
        {
            // Scrap on every moon at the configured weight.
            Items.RegisterScrap(ItemDef, Mathf.Max(0, PizzaConfig.ScrapRarity.Value), Levels.LevelTypes.All);

            // Shop listing with its own info page.
            TerminalNode info = ScriptableObject.CreateInstance<TerminalNode>();
            info.name = "PoisonMysteryPizzaInfo";
            info.hideFlags = HideFlags.HideAndDontSave;
            info.clearPreviousText = true;
            info.maxCharactersToType = 25;
            info.displayText =
                "POISON MYSTERY PIZZA\n\nA pizza of doubtful origin. Hold it and eat it to find out what it does: it may make you faster, heal you, make you tiny, send you somewhere else, or worse. The Company accepts no liability.\n\nCan also be sold as scrap.\n\n";

            // The buy and confirm nodes are left to Lethal Lib.
            Items.RegisterShopItem(ItemDef, null, null, info, Mathf.Max(0, PizzaConfig.Price.Value));
        }

        /// <summary>
        /// Passes the configured MinValue and MaxValue and the given multiplier to
        /// PizzaLogic.RawValueRange, then stores the two outputs on ItemDef; does nothing before
        /// Build.
        /// </summary>
        public static void ApplyValueRange(float scrapValueMultiplier)
        {
            if (ItemDef == null) return;
            PizzaLogic.RawValueRange(PizzaConfig.MinValue.Value, PizzaConfig.MaxValue.Value, scrapValueMultiplier, out int lowest, out int highest);
            ItemDef.minValue = lowest;
            ItemDef.maxValue = highest;
        }

        // Looks through the game's item list for a prop to borrow sounds, a mixer group and an
        // opaque HDRP/Lit material from. The material is cloned once and kept.
        public static void LateSetup(StartOfRound round)
        {
            // Also guards a round without an item list further down, so it can be called as soon
            // as a round object exists.
            if (ItemDef == null || Prefab == null || round == null) return;

            try
            {
                Item donor = null;
                Material donorMaterial = null;
                AudioMixerGroup mixer = null;

                List<Item> all = round.allItemsList != null ? round.allItemsList.itemsList : null;
                if (all != null)
                {
                    // Prefer the sounds of one of these small props, in this order.
                    string[] preferred = { "Toy cube", "Rubber Ducky", "Mug", "Plastic fish" };
                    // The outer loop runs over names, so name priority wins over list order: a Mug
                    // earlier in the list loses to a Toy cube later on.
                    foreach (string name in preferred)
                    {
                        foreach (Item item in all)
                        {
                            // Skips the pizza's own definition, which can appear in the list once
                            // it is registered.
                            if (item == null || item == ItemDef || item.itemName != name) continue;
                            if (item.grabSFX != null && item.dropSFX != null) { donor = item; break; }
                        }
                        if (donor != null) break;
                    }

                    // One pass gathers three things: a fallback sound donor, the first mixer group
                    // and the first suitable material; each is kept once found.
                    foreach (Item item in all)
                    {
                        if (item == null || item == ItemDef || item.spawnPrefab == null) continue;

                        // Used only when no preferred prop matched: the first one-handed item with
                        // both grab and drop sounds.
                        if (donor == null && !item.twoHanded && item.grabSFX != null && item.dropSFX != null)
                        {
                            donor = item;
                        }

                        if (mixer == null)
                        {
                            AudioSource src = item.spawnPrefab.GetComponent<AudioSource>();
                            if (src != null && src.outputAudioMixerGroup != null)
                            {
                                mixer = src.outputAudioMixerGroup;
                            }
                        }

                        // Only a fully opaque HDRP/Lit vanilla prop is a worthwhile material source.
                        if (donorMaterial == null)
                        {
                            // Only the first MeshRenderer, including inactive children, is
                            // checked; a prop whose first renderer fails the test gives no
                            // material even if a later renderer would pass.
                            MeshRenderer candidate = item.spawnPrefab.GetComponentInChildren<MeshRenderer>(true);
                            Material mat = candidate != null ? candidate.sharedMaterial : null;
                            if (mat != null && mat.shader != null && mat.shader.name == "HDRP/Lit" && IsOpaque(mat))
                            {
                                donorMaterial = mat;
                            }
                        }
                    }
                }

                if (donor != null)
                {
                    // Pocket and throw sounds are copied as they are, even when the donor has
                    // none.
                    ItemDef.grabSFX = donor.grabSFX;
                    ItemDef.dropSFX = donor.dropSFX;
                    ItemDef.pocketSFX = donor.pocketSFX;
                    ItemDef.throwSFX = donor.throwSFX;
                }

                if (mixer != null)
                {
                    AudioSource ps = Prefab.GetComponent<AudioSource>();
                    if (ps != null) ps.outputAudioMixerGroup = mixer;
                }

                // One shared material, created on the first pass and reused afterwards.
                if (_material == null)
                {
                    if (donorMaterial != null)
                    {
                        // Copies the donor material, so the edits below never change the vanilla
                        // prop.
                        _material = new Material(donorMaterial);
                    }
                    else
                    {
                        // No opaque vanilla prop material found; build one from the shader directly.
                        Shader hdrp = Shader.Find("HDRP/Lit");
                        if (hdrp != null)
                        {
                            _material = new Material(hdrp);
                        }
                    }

                    if (_material != null)
                    {
                        _material.name = "PoisonMysteryPizzaMaterial";
                        _material.hideFlags = HideFlags.HideAndDontSave;

                        // Both the HDRP and the legacy property names are set; SetTexture skips
                        // any name the shader does not have.
                        SetTexture(_material, "_BaseColorMap", _texture);
                        SetTexture(_material, "_MainTex", _texture);
                        SetColor(_material, "_BaseColor", Color.white);
                        SetColor(_material, "_Color", Color.white);

                        // Clear any maps carried over from the source prop, and their keywords.
                        SetTexture(_material, "_NormalMap", null);
                        SetTexture(_material, "_MaskMap", null);
                        SetTexture(_material, "_DetailMap", null);
                        SetTexture(_material, "_EmissiveColorMap", null);
                        SetColor(_material, "_EmissiveColor", Color.black);
                        SetFloat(_material, "_Metallic", 0f);
                        SetFloat(_material, "_Smoothness", 0.22f);

                        // Clearing the maps alone leaves these shader variants enabled, so the
                        // keywords are turned off too.
                        _material.DisableKeyword("_NORMALMAP");
                        _material.DisableKeyword("_MASKMAP");
                        _material.DisableKeyword("_DETAIL_MAP");
                        _material.DisableKeyword("_EMISSIVE_COLOR_MAP");
                    }
                    else
                    {
                        Plugin.Log.LogWarning("No HDRP/Lit material found; the pizza will use the default material.");
                    }
                }

                // Runs on every call, so the renderer is given the material again even when it was
                // created on an earlier pass.
                if (_material != null)
                {
                    MeshRenderer rend = Prefab.GetComponent<MeshRenderer>();
                    if (rend != null)
                    {
                        rend.sharedMaterial = _material;
                    }
                }

                // Logs only on the first successful pass; later calls stay quiet.
                if (!_lateSetupDone)
                {
                    _lateSetupDone = true;
                    Plugin.Log.LogInfo(
                        "Pizza set up (sounds from: " + (donor != null ? donor.itemName : "none") +
                        ", material from: " + (donorMaterial != null ? donorMaterial.name : "Shader.Find") + ")."
                    );
                }
            }
            catch (Exception e)
            {
                // Anything assigned before the exception stays in place; the error is logged and
                // not rethrown.
                Plugin.Log.LogError("Pizza late setup failed: " + e);
            }
        }

        // False if the material is transparent (_SurfaceType) or uses alpha cutoff.
        // A missing property does not count against it.
        private static bool IsOpaque(Material m)
        {
            // HDRP stores these toggles as floats, so anything above 0.5 counts as on.
            if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f) return false;
            if (m.HasProperty("_AlphaCutoffEnable") && m.GetFloat("_AlphaCutoffEnable") > 0.5f) return false;
            return true;
        }

        /// <summary>
        /// These three helpers skip properties the shader lacks, so the same calls work on a cloned
        /// prop material and on a fresh HDRP/Lit one.
        /// </summary>
        private static void SetTexture(Material m, string prop, Texture t)
        {
            if (m.HasProperty(prop)) m.SetTexture(prop, t);
        }

        private static void SetColor(Material m, string prop, Color c)
        {
            if (m.HasProperty(prop)) m.SetColor(prop, c);
        }

        private static void SetFloat(Material m, string prop, float f)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, f);
        }

        // -----------------------------------------------------------------------------------
        // Mesh
        // -----------------------------------------------------------------------------------

        private static Mesh BuildMesh()
        {
            // PizzaGeometry stores its data as flat float arrays: three floats per position and
            // normal, two per UV.
            PizzaGeometry.MeshData data = PizzaGeometry.Build();
            int vertexCount = data.VertexCount;
            Vector3[] positions = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                // For i = 2, the position comes from floats 6, 7 and 8 and the UV from floats 4
                // and 5.
                positions[i] = new Vector3(data.Positions[i * 3], data.Positions[i * 3 + 1], data.Positions[i * 3 + 2]);
                normals[i] = new Vector3(data.Normals[i * 3], data.Normals[i * 3 + 1], data.Normals[i * 3 + 2]);
                uv[i] = new Vector2(data.Uvs[i * 2], data.Uvs[i * 2 + 1]);
            }

            Mesh mesh = new Mesh();
            mesh.name = "PoisonMysteryPizzaMesh";
            mesh.hideFlags = HideFlags.HideAndDontSave;
            mesh.vertices = positions;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.triangles = data.Triangles;
            mesh.RecalculateBounds();
            // Tangents are worked out from the positions, normals and UVs, so this must come after
            // they are assigned.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Reads an embedded manifest resource whose name must match the given string exactly;
        /// returns null when it is missing, unreadable or not a decodable image.
        /// </summary>
        private static Texture2D LoadTexture(string resource, bool mipmaps)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using Stream stream = asm.GetManifestResourceStream(resource);
                if (stream == null)
                {
                    Plugin.Log.LogError("Embedded resource missing: " + resource);
                    return null;
                }
                byte[] data = new byte[stream.Length];
                int read = 0;
                // Read can return fewer bytes than asked for, so this loops until the buffer is
                // full and stops on 0 so a short stream cannot hang.
                while (read < data.Length)
                {
                    int n = stream.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
                tex.name = "PoisonMysteryPizza_" + resource;
                tex.hideFlags = HideFlags.HideAndDontSave;
                // Passing true frees the CPU-side pixel copy after upload, so the pixels cannot be
                // read back afterwards.
                if (!tex.LoadImage(data, true))
                {
                    Plugin.Log.LogError("Could not decode " + resource);
                    return null;
                }
                // Clamp stops edge pixels from wrapping around to the opposite side of the
                // texture.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 4;
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not load " + resource + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Searches in this order: an Audio subfolder, the plugin folder itself, then the first
        /// match anywhere below it; returns null when nothing is found or the file holds no audio
        /// frames.
        /// </summary>
        private static AudioClip LoadSound(string pluginDir, string fileName)
        {
            try
            {
                string path = Path.Combine(pluginDir, "Audio", fileName);
                if (!File.Exists(path)) path = Path.Combine(pluginDir, fileName);

                if (!File.Exists(path))
                {
                    // The file name is used as the search pattern; an exception from a missing
                    // directory is caught below.
                    string[] found = Directory.GetFiles(pluginDir, fileName, SearchOption.AllDirectories);
                    if (found.Length > 0) path = found[0];
                }

                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning("Sound not found: " + fileName + " (looked in " + pluginDir + "). That sound will be silent.");
                    return null;
                }

                WavFile.Data wav = WavFile.Read(File.ReadAllBytes(path));
                // A frame holds one sample per channel, so 88200 stereo samples give 44100 frames;
                // a channel count of zero throws here and is caught.
                int frames = wav.Samples.Length / wav.Channels;
                if (frames <= 0) return null;

                // Passing false creates the clip fully in memory rather than streaming it; SetData
                // then copies in the decoded samples.
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(fileName), frames, wav.Channels, wav.SampleRate, false);
                clip.hideFlags = HideFlags.HideAndDontSave;
                clip.SetData(wav.Samples, 0);
                return clip;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not load sound " + fileName + ": " + e.Message);
                return null;
            }
        }
    }
}
