using System;
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// The fire avenue: torches, braziers, fire pits and a bonfire, lit,
    /// along a stretch of a scene.
    ///
    /// Every object is a LOCAL COPY of a prefab the game loaded, stripped
    /// down to meshes, renderers, particles and light. No ZNetView, no
    /// Fireplace, no Piece, no save state, no collider: a copy cannot be
    /// saved and removal is one recursive Destroy.
    ///
    /// Presence is an explicit Update() walk that turns the objects on and
    /// off by distance.
    /// </summary>
    public sealed class TourShowcaseWorld
    {
        public const string RootName = "GraphicsOverdrive.TourShowcase";

        // an object stays on up to this distance
        public const float ActiveMeters = 650f;
        // sites within this distance are grounded on the loaded field
        public const float GroundMeters = 450f;

        public static readonly string[] PrefabNames = {
            "bonfire", "fire_pit", "piece_groundtorch", "piece_brazierfloor01",
        };

        public int Avenues { get; private set; }
        public int Placed => m_items.Count;
        public int Skipped { get; private set; }
        public int Lights { get; private set; }
        public int ParticleSystems { get; private set; }
        public bool Destroyed { get; private set; }
        public GameObject Root => m_root;

        /// <summary>Which prefab the copies at a site are made from.</summary>
        public static string PrefabNameOf(ShowcaseKind kind)
        {
            // Indexed by the enum value, so PrefabNames must stay in ShowcaseKind's order.
            return PrefabNames[(int)kind];
        }

        public static TourShowcaseWorld Create(TourPlan plan, ITourWorld world, Func<string, GameObject> prefabOf)
        {
            TourShowcaseWorld sc = new TourShowcaseWorld();
            sc.m_root = new GameObject(RootName);
            sc.m_holder = new GameObject("holder");
            // The holder is inactive, so copies instantiated under it start inactive, and their
            // scripts do not wake while being stripped.
            sc.m_holder.SetActive(false);
            sc.m_holder.transform.SetParent(sc.m_root.transform, false);
            // The root survives scene loads; only Destroy() removes it.
            UnityEngine.Object.DontDestroyOnLoad(sc.m_root);

            Dictionary<string, GameObject> sources = new Dictionary<string, GameObject>();
            foreach (TourSection s in plan.Sections) {
                if (s.Showcase == null || s.Lit != TourLit.Showcase) continue;
                sc.Avenues++;
                foreach (ShowcaseSite site in s.Showcase.Sites) {
                    string prefab = PrefabNameOf(site.Kind);
                    // Each prefab is looked up once; a missing one is cached as null, reported
                    // once, and all its sites are skipped.
                    if (!sources.TryGetValue(prefab, out GameObject src)) {
                        src = prefabOf != null ? prefabOf(prefab) : null;
                        sources[prefab] = src;
                        if (src == null) {
                            sc.Problems.Add("the game has no prefab '" + prefab
                                          + "' (its sites are left out)");
                        }
                    }
                    if (src == null) {
                        sc.Skipped++;
                        continue;
                    }

                    string reason;
                    GameObject copy = sc.MakeVisual(src, out reason);
                    if (copy == null) {
                        sc.Skipped++;
                        if (reason != null && !sc.Problems.Contains(reason)) {
                            sc.Problems.Add(reason);
                        }
                        continue;
                    }

                    // A provisional height at terrain or water level, 5 cm up, which Update
                    // regrounds once the chunk is loaded. Without a world it sits at 0.
                    float groundY = world != null
                        ? Mathf.Max(world.HeightAt(site.X, site.Z), world.WaterLevel) + 0.05f
                        : 0f;
                    copy.transform.SetParent(sc.m_root.transform, false);
                    copy.transform.position = new Vector3(site.X, groundY, site.Z);
                    copy.transform.rotation = Quaternion.Euler(0f, site.Yaw * Mathf.Rad2Deg, 0f);
                    // the copy leaves the hidden holder, so it must be
                    // switched on
                    copy.SetActive(true);

                    sc.m_items.Add(new Item { Go = copy, X = site.X, Z = site.Z });
                    // Counted after activation with inactive children left out, so only what
                    // renders is counted.
                    sc.Lights += copy.GetComponentsInChildren<Light>(false).Length;
                    sc.ParticleSystems += copy.GetComponentsInChildren<ParticleSystem>(false).Length;
                }
            }
            return sc;
        }

        static bool Keeps(Component c)
        {
            if (c == null) return false;
            // Only rendering, particle, light and LOD components survive stripping.
            if (c is Transform || c is MeshFilter || c is MeshRenderer
                || c is ParticleSystem || c is ParticleSystemRenderer
                || c is Light || c is LODGroup) {
                return true;
            }
            if (c is MonoBehaviour) {
                string name = c.GetType().Name;
                // flicker and its own light LOD are about the light only
                return name == "LightFlicker" || name == "LightLod";
            }
            return false;
        }

        static bool Forbidden(Component c)
        {
            string name = c.GetType().Name;
            return name == "ZNetView" || name == "Fireplace" || name == "Piece"
                || name == "WearNTear" || name == "EffectArea" || name == "Aoe"
                || name == "Smoke" || name == "SmokeSpawner" || name == "ZSyncTransform"
                || name == "ZSyncAnimation" || name == "Destructible"
                || name == "CinderSpawner" || name == "AudioSource" || name == "ZSFX"
                || c is Collider || c is Rigidbody;
        }

        internal GameObject MakeVisual(GameObject prefab, out string problem)
        {
            problem = null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, m_holder.transform);
            // Instantiate appends "(Clone)"; the copy keeps the prefab's plain name.
            go.name = prefab.name;

            // the Fireplace's burning look lives in its enabled objects;
            // they are switched on here, since the Fireplace itself is
            // thrown away below
            Fireplace fp = go.GetComponent<Fireplace>();
            if (fp != null) {
                if (fp.m_enabledObject != null) fp.m_enabledObject.SetActive(true);
                if (fp.m_enabledObjectHigh != null) fp.m_enabledObjectHigh.SetActive(true);
            }

            // a component that could not be removed in one pass (another
            // depends on it) is tried again, until nothing is left to remove
            for (int pass = 0; pass < 6; pass++) {
                // The flag is set when a component survived, so the loop ends on the first pass
                // where every target went, and after six passes otherwise.
                bool removed = false;
                // The array is taken before anything is destroyed; destroyed entries then compare
                // equal to null.
                foreach (Component c in go.GetComponentsInChildren<Component>(true)) {
                    if (c == null) continue;
                    if (Keeps(c)) continue;
                    try {
                        UnityEngine.Object.DestroyImmediate(c);
                    } catch (Exception) {
                        removed = true;
                    }
                    // Unity's == null turns true once DestroyImmediate succeeded, so a non-null c
                    // is one that refused.
                    if (c != null) removed = true;
                }
                if (!removed) break;
            }

            // a component that would not delete stays; the avenue cannot ship
            // a simulation it did not mean to start, so the copy is dropped
            foreach (Component c in go.GetComponentsInChildren<Component>(true)) {
                // Only forbidden types reject the copy; other survivors are kept.
                if (c != null && Forbidden(c)) {
                    problem = "a copy of '" + prefab.name + "' kept a " + c.GetType().Name + " and was thrown away";
                    UnityEngine.Object.DestroyImmediate(go);
                    return null;
                }
            }
            return go;
        }

        /// <summary>Called every frame: switches objects with the camera's
        /// distance, and grounds a site in the field once its chunk is
        /// actually there (sites planned on terrain that is still loading get
        /// a provisional height). <paramref name="groundIfLoaded"/> returns
        /// NaN for a chunk that is not there yet.</summary>
        public void Update(Vector3 camera, Func<float, float, float> groundIfLoaded)
        {
            if (Destroyed || m_root == null) return;
            foreach (Item it in m_items) {
                if (it.Go == null) continue;
                float dx = it.X - camera.x, dz = it.Z - camera.z;
                float d2 = dx * dx + dz * dz;
                // An object turns on within 500 m and off only beyond 650 m, so it does not
                // flicker at the edge. Items start on, so the first call switches off everything
                // farther than 650 m.
                bool on = it.On ? d2 < ActiveMeters * ActiveMeters
                                : d2 < 500f * 500f;
                if (on != it.On) {
                    it.On = on;
                    it.Go.SetActive(on);
                }
                // Grounding is tried only within 450 m, and happens once per item.
                if (!it.Grounded && d2 < GroundMeters * GroundMeters && groundIfLoaded != null) {
                    float y = groundIfLoaded(it.X, it.Z);
                    if (!float.IsNaN(y)) {
                        Vector3 p = it.Go.transform.position;
                        it.Go.transform.position = new Vector3(p.x, y + 0.05f, p.z);
                        it.Grounded = true;
                    }
                }
            }
        }

        /// <summary>How many network components (ZNetView/ZDO) the avenue's
        /// own copies carry.</summary>
        public int NetworkComponents()
        {
            // After Destroy the count is 0.
            if (m_root == null) return 0;
            int n = 0;
            foreach (Component c in m_root.GetComponentsInChildren<Component>(true)) {
                if (c == null) continue;
                string name = c.GetType().Name;
                if (name == "ZNetView" || name == "ZDO") n++;
            }
            return n;
        }

        public void Destroy()
        {
            // Repeated calls do nothing.
            if (Destroyed) return;
            Destroyed = true;
            if (m_root != null) {
                // The root holds the holder too, so every copy goes with it.
                UnityEngine.Object.DestroyImmediate(m_root);
            }
            m_items.Clear();
            m_root = null;
        }

        readonly List<Item> m_items = new List<Item>();
        public readonly List<string> Problems = new List<string>();

        GameObject m_root;
        GameObject m_holder;

        sealed class Item
        {
            public GameObject Go;
            public float X, Z;
            public bool Grounded;
            public bool On = true;
        }
    }
}
