using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GraphicsOverdrive.Config;
using GraphicsOverdrive.Native;
using GraphicsOverdrive.Presets;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive.Tune
{
    // What may be tuned, and over what values: every graphics option the mod
    // exposes, paired with the values it may legitimately hold.
    //
    // The levels and the cost direction of the preset options come from the
    // built-in presets: any field they do not all agree on is a level worth
    // tuning. The render scale or upscaler mode and the ray tracing options
    // are listed on their own, from fixed steps.
    public static class TuneKnobs
    {
        // Rows, in the order the knobs are presented: the label, the visual
        // weight of the knob, and what the player loses when it goes down.
        private static readonly Row[] Rows =
        {
            new Row("CustomRenderScalePercent", "3D render scale", weight: 3.0f,
                reason: "resolution is the most visible loss: the whole picture gets softer"),
            new Row("UpscalerQuality", "Upscaler mode", weight: 2.5f,
                reason: "the upscaler's render size: the render scale's loss, softened by the upscaler"),

            new Row("RtSunShadows", "Ray-traced sun shadows", weight: 2.0f,
                reason: "the sun's shadows are the biggest part of the scene's look; traced edges are crisp"),
            new Row("RtGlobalIllumination", "Ray-traced global illumination", weight: 2.0f,
                reason: "bounced light and contact darkness fill the whole picture", brightness: true),
            new Row("RtReflections", "Ray-traced reflections", weight: 1.8f,
                reason: "wet ground, metal and glass mirror the world, lights included", brightness: true),
            new Row("RtPointLights", "Ray-traced point lights", weight: 1.6f,
                reason: "soft traced shadows for torches, fires and lamps"),
            new Row("RtWaterReflections", "Ray-traced water reflections", weight: 1.4f,
                reason: "only where there is sea or a lake in view", brightness: true),
            new Row("RtLightingResolution", "Ray tracing lighting resolution", weight: 1.3f,
                reason: "coarser traced lighting: softer and blurrier, not missing"),
            new Row("RtRangeMeters", "Ray tracing range", weight: 1.0f,
                reason: "the traced zone ends sooner; beyond it the game's own lighting"),
            new Row("RtFarShadows", "Ray-traced far shadows", weight: 0.9f,
                reason: "the game's own shadow stops filling in beyond the traced range"),
            new Row("RtVegetationSway", "Trees sway in the traced scene", weight: 0.7f,
                reason: "traced tree shadows stop following the wind"),

            new Row("ShadowDistance", "Sun and moon shadow distance", weight: 1.5f,
                reason: "far shadows appear closer and pop in"),
            new Row("ShadowMapResolution", "Shadow maps", weight: 1.2f,
                reason: "shadow edges get blocky"),
            new Row("PointLightShadowDistance", "Torch soft-shadow range", weight: 0.7f,
                reason: "torch shadows only near you"),
            new Row("PointLightDistance", "Torch light range", weight: 0.8f,
                reason: "torches light the ground later"),
            new Row("PointLightLimit", "Torch light count limit", weight: 0.7f,
                reason: "a base with many torches drops the farthest lights", unlimitedIsMax: true),
            new Row("PointLightShadowLimit", "Torch shadow limit", weight: 0.6f,
                reason: "fewer torches cast shadows", unlimitedIsMax: true),
            new Row("PixelLightCount", "Pixel lights per object", weight: 0.4f,
                reason: "only transparent and forward-lit things are lit by fewer lights"),
            new Row("ClutterDensityScale", "Grass density", weight: 1.4f,
                reason: "thinner grass and plants are plainly visible"),
            new Row("ClutterDistance", "Grass distance", weight: 0.8f,
                reason: "grass ends nearer; mostly seen toward the horizon"),
            new Row("LodBias", "LOD bias", weight: 1.3f,
                reason: "meshes switch to simpler versions sooner (pop-in)"),

            new Row("EnableScreenSpaceReflections", "Screen-space reflections", weight: 1.2f,
                reason: "wet ground and water lose their reflections", brightness: true),
            new Row("SSRQuality", "SSR resolution", weight: 0.6f,
                reason: "half-size reflections are softer"),
            new Row("SSRIterationCount", "SSR ray steps", weight: 0.4f,
                reason: "reflections reach less far and break up"),
            new Row("SSRStepSize", "SSR step size", weight: 0.4f,
                reason: "coarser reflection steps"),
            new Row("SSRMaxDistance", "SSR distance", weight: 0.4f,
                reason: "reflections show less of the far scene"),
            new Row("AOSampleCount", "AO quality", weight: 0.8f,
                reason: "noisier contact shadows"),
            new Row("AOFullResolution", "AO at full resolution", weight: 0.7f,
                reason: "half-size AO shows haloing at edges"),
            new Row("WaterTessellation", "Water tessellation", weight: 0.7f,
                reason: "less wave detail close up"),
            new Row("TerrainTessellation", "Terrain tessellation", weight: 0.7f,
                reason: "less ground detail close up"),
            new Row("SmokePuffSize", "Smoke puff size", weight: 0.5f,
                reason: "smaller puffs cover less screen (less overdraw)"),
            new Row("ParticleRaycastBudget", "Spark and particle collision budget", weight: 0.3f,
                reason: "sparks and splashes collide less often"),
        };

        // Preset fields that are deliberately not knobs, each with its reason.
        private static readonly string[][] NotKnobs =
        {
            new[] { "SSRReflectionMultiplier", "the brightness of reflections: a look, no cost" },
            new[] { "SSRReflectionBlur", "the blur of reflections: a look, no cost" },
            new[] { "SSRReflectBackfaces",
                "an accuracy flag with no cost direction (Balanced and SSRT agree)" },
            new[] { "AOIntensity", "the strength of the AO: a look, no cost" },
            new[] { "AORadius", "the reach of the AO: a look, no cost" },
            new[] { "AOPowerExponent", "the contrast of the AO: a look, no cost" },
            new[] { "ShadowProjectionMode", "sharp against stable shadows: a look, the same cost" },
            new[] { "AsyncUploadBufferSizeMB", "memory, not frame time" },
            new[] { "AsyncUploadTimeSliceMS",
                "a streaming trade (loads sooner or keeps frames even), not a steady cost: a fly-through's numbers would not show it" },
            new[] { "ForceMaxTextureResolution", "memory, not frame time; switching it reloads the textures (a stall)" },
            new[] { "MaxQueuedFrames",
                "input delay against throughput: a latency trade, not a look; Auto-tune must not spend the player's input delay on frames" },
            new[] { "OverrideColorGrading", "a look (it changes the whole picture's colours), no cost" },
            new[] { "SunShaftsIntensity", "the strength of the sun shafts: a look, no cost" },
            new[] { "SpiritVfxIntensity", "the strength of spirit effects: a look, no cost" },
        };

        // Cost direction for fields where the presets compared (Balanced and
        // SSRT) do not tell it: key, direction, and why.
        private static readonly object[][] DirectionRows =
        {
            new object[] { "AOFullResolution", 1,
                "full-resolution AO shades four times the pixels of half-resolution AO" },
        };

        // Steps the presets never name, added to a knob's own levels.
        private static readonly object[][] ExtraSteps =
        {
            new object[] { "ClutterDensityScale", new[] { 0.6, 1.0, 1.25 },
                "every preset keeps the game's own 1.5 or more; thinner grass is the common saving, and 1.25 is the mod's own default" },
        };

        // The cheapest-first order of each enum's values.
        private static readonly Dictionary<Type, object[]> EnumOrder = new Dictionary<Type, object[]>
        {
            { typeof(ScreenSpaceReflectionModel.SSRResolution),
                new object[] { ScreenSpaceReflectionModel.SSRResolution.Low, ScreenSpaceReflectionModel.SSRResolution.High } },
            { typeof(AmplifyOcclusion.SampleCountLevel),
                new object[] { AmplifyOcclusion.SampleCountLevel.Low, AmplifyOcclusion.SampleCountLevel.Medium,
                    AmplifyOcclusion.SampleCountLevel.High, AmplifyOcclusion.SampleCountLevel.VeryHigh } },
            { typeof(UnityEngine.ShadowResolution),
                new object[] { UnityEngine.ShadowResolution.Low, UnityEngine.ShadowResolution.Medium,
                    UnityEngine.ShadowResolution.High, UnityEngine.ShadowResolution.VeryHigh } },
            { typeof(GraphicsConfig.RtShadowMode),
                new object[] { GraphicsConfig.RtShadowMode.Off, GraphicsConfig.RtShadowMode.On,
                    GraphicsConfig.RtShadowMode.Hybrid, GraphicsConfig.RtShadowMode.RtOnly } },
            { typeof(GraphicsConfig.RtGiMode),
                new object[] { GraphicsConfig.RtGiMode.Off, GraphicsConfig.RtGiMode.AmbientOcclusion, GraphicsConfig.RtGiMode.Full } },
            { typeof(GraphicsConfig.RtResolution),
                new object[] { GraphicsConfig.RtResolution.Quarter, GraphicsConfig.RtResolution.Half, GraphicsConfig.RtResolution.Full } },
            { typeof(GraphicsConfig.UpscalerQualityMode),
                new object[] { GraphicsConfig.UpscalerQualityMode.UltraPerformance, GraphicsConfig.UpscalerQualityMode.Performance,
                    GraphicsConfig.UpscalerQualityMode.Balanced, GraphicsConfig.UpscalerQualityMode.Quality,
                    GraphicsConfig.UpscalerQualityMode.UltraQuality, GraphicsConfig.UpscalerQualityMode.NativeAA } },
            { typeof(UnityEngine.AnisotropicFiltering),
                new object[] { UnityEngine.AnisotropicFiltering.Disable, UnityEngine.AnisotropicFiltering.Enable,
                    UnityEngine.AnisotropicFiltering.ForceEnable } },
        };

        // Keys already warned about, so each warning is logged once.
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        // The built-in presets, by name.
        private static readonly string[] BuiltIn = { "vanilla", "balanced", "high", "ultra", "ssrt" };

        /// <summary>
        /// These steps are clamped to the entry's acceptable range and deduplicated before use, so
        /// a step outside that range collapses onto the bound. The player's own value is then
        /// placed among them by cost.
        /// </summary>
        private static readonly int[] RenderScaleSteps = { 40, 50, 59, 67, 77, 100 };

        /// <summary>
        /// These are handled the same way as RenderScaleSteps, for RtRangeMeters: clamped,
        /// deduplicated, and the player's exact range inserted in cost order.
        /// </summary>
        private static readonly int[] RtRangeSteps = { 40, 60, 90, 120, 150 };

        /// <summary>
        /// The set of knobs follows the configuration at call time. The chosen upscaler, whether
        /// ray tracing is usable and which traced effects are on all add or drop knobs, so a caller
        /// that changes those settings must call this again to get a matching list.
        /// </summary>
        public static IReadOnlyList<TuneKnob> All()
        {
            // Each class of knobs is listed on its own: a failure in one class
            // must not cost the player the others.
            var list = new List<TuneKnob>();
            // A class that throws part way keeps the knobs it added before the throw, since they
            // go straight into the shared list. The order of adding does not matter, because the
            // sort below sets the final order.
            Try(() => AddScalerKnob(list), "render scale");
            Try(() => AddRayTracingKnobs(list), "ray tracing");
            Try(() => AddPresetKnobs(list), "preset dials");
            // Present the knobs in Rows' order; knobs without a row come last,
            // by key.
            var rank = new Dictionary<string, int>();
            for (int i = 0; i < Rows.Length; i++) rank[Rows[i].Key] = i;
            var sorted = new List<TuneKnob>(list);
            sorted.Sort(delegate(TuneKnob a, TuneKnob b)
            {
                // An unranked knob gets int.MaxValue. Row keys are distinct, so ra equals rb only
                // between two unranked knobs, and those fall back to ordinal key order.
                int ra = rank.TryGetValue(a.Key, out int x) ? x : int.MaxValue;
                int rb = rank.TryGetValue(b.Key, out int y) ? y : int.MaxValue;
                return ra == rb ? string.CompareOrdinal(a.Key, b.Key) : ra.CompareTo(rb);
            });
            return sorted;
        }

        private static void Try(Action add, string what)
        {
            try { add(); }
            catch (Exception e)
            {
                // Only the message is logged. The exception goes no further, so the remaining
                // classes still run.
                Plugin.LogWarning($"[Tune] the {what} knobs could not be listed: {e.Message}");
            }
        }

        // Why a field holds no knob, or null when it may.
        public static string WhyNotKnob(string key)
        {
            foreach (var row in NotKnobs)
                if (row[0] == key) return row[1];
            return null;
        }

        // Every preset field the built-in presets vary on that is neither a
        // meta field, a row, nor a named non-knob.
        public static IReadOnlyList<string> Unclassified()
        {
            var bad = new List<string>();
            // A missing built-in preset makes this return an empty list, the same answer as when
            // every field is classified.
            var defs = Definitions();
            if (defs != null)
            {
                foreach (var pf in typeof(PresetData).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    string name = pf.Name;
                    // A field with no row is reported here even though AddPresetKnobs can still
                    // make it a knob, with the average weight and a generated label. Applies is
                    // not consulted, so this answer does not depend on the current configuration.
                    if (IsMeta(name) || FindRow(name) != null || WhyNotKnob(name) != null) continue;
                    if (Varies(pf, defs)) bad.Add(name);
                }
            }
            return bad;
        }

        private static Row FindRow(string key)
        {
            foreach (var r in Rows)
                if (r.Key == key) return r;
            return null;
        }

        private static bool IsMeta(string name)
        {
            // These fields are never knobs and never reported as unclassified, whatever values the
            // presets hold.
            return name == "Name" || name == "CreatedAt" || name == "Version"
                || name == nameof(PresetData.TerrainDisplacementScale);
        }

        private static ConfigEntryBase EntryOf(string field)
        {
            return typeof(GraphicsConfig).GetField(field, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as ConfigEntryBase;
        }

        // The built-in presets' definitions, or null if any one is missing.
        private static PresetData[] Definitions()
        {
            var defsA = new PresetData[BuiltIn.Length];
            for (int i = 0; i < BuiltIn.Length; i++)
            {
                defsA[i] = GraphicPresets.DefinitionOf(BuiltIn[i]);
                // This is all or nothing: one missing definition means no preset knobs at all and
                // an empty Unclassified.
                if (defsA[i] == null) return null;
            }
            return defsA;
        }

        // The built-in presets do not all hold this field to one value: there
        // is a level to tune.
        private static bool Varies(FieldInfo pf, PresetData[] defs)
        {
            object first = pf.GetValue(defs[0]);
            foreach (var d in defs)
                if (!Equals(first, pf.GetValue(d))) return true;
            return false;
        }

        private static void AddPresetKnobs(List<TuneKnob> list)
        {
            var defs = Definitions();
            if (defs == null) return;

            var done = new HashSet<string>();
            foreach (var pf in typeof(PresetData).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string name = pf.Name;
                if (IsMeta(name)) continue;
                // The scaler knob owns this entry; listing it here as well would give two knobs
                // over one setting.
                if (name == nameof(PresetData.CustomRenderScalePercent)) continue; // listed by AddScalerKnob

                if (WhyNotKnob(name) != null) continue;
                if (!Varies(pf, defs)) continue;
                if (!Applies(name)) continue;

                AddPresetKnob(list, name, pf, defs, FindRow(name), done);
            }
        }

        private static void AddPresetKnob(List<TuneKnob> list, string key, FieldInfo pf,
                                          PresetData[] defs, Row row, HashSet<string> done)
        {
            var entry = EntryOf(key);
            // The config entry is looked up by the preset field's own name among GraphicsConfig's
            // public static fields, so the two names have to match.
            if (entry == null) return; // a preset field with no setting behind it

            done.Add(key);
            // values[i] lines up with BuiltIn[i]. The direction check below reads indices 1 and 4
            // by that order.
            var values = new object[defs.Length];
            for (int i = 0; i < defs.Length; i++)
                values[i] = ToEntryValue(entry, pf.GetValue(defs[i]));

            // Which way the cost points: asked of the presets themselves,
            // comparing Balanced with SSRT. A tie takes DirectionRows' word,
            // and without one the knob is declined rather than guessed.
            bool uiAtMax = row != null && row.UnlimitedIsMax;
            var cost = CostKey(entry.SettingType, uiAtMax);
            // Indices 1 and 4 are "balanced" and "ssrt" in BuiltIn, so reordering BuiltIn changes
            // which presets decide. The cost key only orders values; idir says whether a higher
            // key is dearer. Example: if Balanced holds 8 and SSRT holds 4, idir is -1 and the
            // steps sort 8 before 4, cheapest first.
            double intoBalanced = cost(values[1]), intoSsrt = cost(values[4]);
            int idir = intoSsrt > intoBalanced ? 1 : (intoSsrt < intoBalanced ? -1 : 0);
            if (idir == 0)
            {
                // The last matching row wins, and its direction must be a boxed int for the cast
                // to succeed.
                foreach (object[] row2 in DirectionRows)
                    if ((string)row2[0] == key) idir = (int)row2[1];
            }
            if (idir == 0)
            {
                // Decline, loudly and once.
                if (s_warned.Add(key))
                    Plugin.LogWarning($"[Tune] {key}: the presets do not say which way costs more (Balanced and SSRT agree); it is not a knob. Add a row to DirectionRows or NotKnobs.");
                return;
            }

            var steps = new List<object>();
            // Each value is clamped to the entry's acceptable range before the duplicate check, so
            // preset values out of range merge into the bound.
            foreach (var v in values) AddDistinct(steps, v, entry);
            // The presets' own levels, plus the extra steps named for this key.
            foreach (var extra in ExtraSteps)
                if ((string)extra[0] == key)
                    foreach (double v in (double[])extra[1])
                        AddDistinct(steps, ToEntryValue(entry, v), entry);

            // Sorting must come before AddOwnValue, which walks the steps assuming they already
            // run by dir times cost.
            Order(steps, cost, idir);
            AddOwnValue(steps, entry, cost, idir);
            // Preset values that merge after conversion and clamping can leave a single step. Such
            // a field gives no knob, even though Varies saw a difference.
            if (steps.Count < 2) return;
            list.Add(Make(entry, key, steps, cost, idir, row));
        }

        // The native bridge reports this backend as usable.
        private static bool BackendUsable(int id)
        {
            var k = NativeBridge.GetBackend(id);
            return k != null && k.Usable;
        }

        private static bool Fsr3Chosen
        {
            get => GraphicsConfig.Scaler != null
                && GraphicsConfig.Scaler.Value == GraphicsConfig.ScalerChoice.FSR3
                && BackendUsable(1);
        }

        // DLSS counts only where the NVIDIA options are offered.
        private static bool DlssChosen
        {
            get => GraphicsConfig.Scaler != null
                && NativeOptions.OfferNvidiaOptions
                && GraphicsConfig.Scaler.Value == GraphicsConfig.ScalerChoice.DLSS
                && BackendUsable(2);
        }

        // Whichever control owns the picture's resolution: the upscaler's
        // quality mode, or the custom render scale.
        private static void AddScalerKnob(List<TuneKnob> list)
        {
            bool dlss = DlssChosen;
            bool fsr = Fsr3Chosen;
            // With DLSS, or FSR 3 at a custom scale of 100 or more, the
            // upscaler's mode is the knob.
            bool useScale = !dlss && (!fsr
                || (GraphicsConfig.CustomRenderScalePercent != null
                    && GraphicsConfig.CustomRenderScalePercent.Value < 100));

            // If the entry that useScale picks is null, no scaler knob is added at all; the other
            // branch is not tried in its place.
            if (!useScale && GraphicsConfig.UpscalerQuality != null)
            {
                var steps = new List<object>();
                foreach (var v in EnumOrder[typeof(GraphicsConfig.UpscalerQualityMode)])
                {
                    // Ultra Quality is not offered while DLSS is the chosen upscaler.
                    if (dlss && (GraphicsConfig.UpscalerQualityMode)v == GraphicsConfig.UpscalerQualityMode.UltraQuality)
                        continue;
                    steps.Add(v);
                }

                var ucost = CostKey(typeof(GraphicsConfig.UpscalerQualityMode), unlimitedIsMax: false);
                // The player's own mode is kept even when it is the Ultra Quality skipped above.
                // With DLSS it goes back in at its EnumOrder place, just below NativeAA.
                AddOwnValue(steps, GraphicsConfig.UpscalerQuality, ucost, 1);
                list.Add(Make(GraphicsConfig.UpscalerQuality, nameof(GraphicsConfig.UpscalerQuality),
                    steps, ucost, +1, FindRow(nameof(GraphicsConfig.UpscalerQuality))));
                return;
            }

            if (useScale && GraphicsConfig.CustomRenderScalePercent != null)
            {
                var steps = new List<object>();
                foreach (int s in RenderScaleSteps)
                    AddDistinct(steps, ToEntryValue(GraphicsConfig.CustomRenderScalePercent, s),
                        GraphicsConfig.CustomRenderScalePercent);
                // Whatever the player has, even between the standard steps.
                var cost = CostKey(typeof(int), unlimitedIsMax: false);
                AddOwnValue(steps, GraphicsConfig.CustomRenderScalePercent, cost, 1);
                list.Add(Make(GraphicsConfig.CustomRenderScalePercent, nameof(GraphicsConfig.CustomRenderScalePercent),
                    steps, cost, +1, FindRow(nameof(GraphicsConfig.CustomRenderScalePercent))));
            }
        }

        // Ray tracing is offered and the device can run it (or the test mode is on).
        internal static bool RayTracingUsable()
        {
            // A false here lists no ray tracing knobs at all. The null check on RtSunShadows
            // covers the reads of its Value in AddRayTracingKnobs.
            if (GraphicsConfig.RtSunShadows == null || !NativeOptions.OfferRtShadows) return false;
            if (RtShadows.TestMode) return true;
            return NativeBridge.Loaded && NativeBridge.RtDeviceReason.Length == 0;
        }

        private static bool RtReflectionsOn
        {
            get => RayTracingUsable()
                && GraphicsConfig.RtReflections != null
                && GraphicsConfig.RtReflections.Value;
        }

        private static bool RtGiOn
        {
            get => RayTracingUsable()
                && GraphicsConfig.RtGlobalIllumination != null
                && GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off;
        }

        // The ray tracing options, each over its fixed steps; the player's
        // current value among them, wherever it sits.
        private static void AddRayTracingKnobs(List<TuneKnob> list)
        {
            if (!RayTracingUsable()) return;

            // traced gates the lighting resolution knob, paramsReach gates the far shadows knob,
            // and rangeReach gates the sway and range knobs. Sun shadows set to On count toward
            // rangeReach but not toward paramsReach.
            bool traced = GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off
                || GraphicsConfig.RtReflections.Value || GraphicsConfig.RtWaterReflections.Value
                || GraphicsConfig.RtPointLights.Value;
            bool paramsReach = GraphicsConfig.RtSunShadows.Value == GraphicsConfig.RtShadowMode.Hybrid
                || GraphicsConfig.RtSunShadows.Value == GraphicsConfig.RtShadowMode.RtOnly;
            bool rangeReach = traced || GraphicsConfig.RtSunShadows.Value != GraphicsConfig.RtShadowMode.Off;

            // On is not one of the listed steps. A player on On has it inserted at its EnumOrder
            // place, giving Off, On, Hybrid, RtOnly.
            AddOwn(list, GraphicsConfig.RtSunShadows, nameof(GraphicsConfig.RtSunShadows),
                new object[] { GraphicsConfig.RtShadowMode.Off, GraphicsConfig.RtShadowMode.Hybrid, GraphicsConfig.RtShadowMode.RtOnly });
            AddOwn(list, GraphicsConfig.RtGlobalIllumination, nameof(GraphicsConfig.RtGlobalIllumination),
                EnumOrder[typeof(GraphicsConfig.RtGiMode)]);
            AddOwn(list, GraphicsConfig.RtReflections, nameof(GraphicsConfig.RtReflections), new object[] { false, true });
            AddOwn(list, GraphicsConfig.RtPointLights, nameof(GraphicsConfig.RtPointLights), new object[] { false, true });
            AddOwn(list, GraphicsConfig.RtWaterReflections, nameof(GraphicsConfig.RtWaterReflections), new object[] { false, true });

            if (traced)
                AddOwn(list, GraphicsConfig.RtLightingResolution, nameof(GraphicsConfig.RtLightingResolution),
                    EnumOrder[typeof(GraphicsConfig.RtResolution)]);
            if (paramsReach)
                AddOwn(list, GraphicsConfig.RtFarShadows, nameof(GraphicsConfig.RtFarShadows), new object[] { false, true });
            if (rangeReach)
            {
                AddOwn(list, GraphicsConfig.RtVegetationSway, nameof(GraphicsConfig.RtVegetationSway), new object[] { false, true });

                var steps = new List<object>();
                foreach (int s in RtRangeSteps)
                    AddDistinct(steps, ToEntryValue(GraphicsConfig.RtRangeMeters, s), GraphicsConfig.RtRangeMeters);
                // The player's exact range among them, in place.
                AddOwn(list, GraphicsConfig.RtRangeMeters, nameof(GraphicsConfig.RtRangeMeters), steps.ToArray());
            }
        }

        // A knob over the given steps, cheapest first, with the player's exact
        // value among them.
        private static void AddOwn(List<TuneKnob> list, ConfigEntryBase entry, string key, object[] cheapestFirst)
        {
            if (entry == null) return;
            var steps = new List<object>();
            foreach (var v in cheapestFirst) AddDistinct(steps, v, entry);
            var cost = CostKey(entry.SettingType, unlimitedIsMax: false);
            AddOwnValue(steps, entry, cost, 1);
            // Any step list of two or more becomes a knob; a shorter list gives none.
            if (steps.Count >= 2)
                list.Add(Make(entry, key, steps, cost, +1, FindRow(key)));
        }

        // A knob that the current configuration exercises at all: the SSR
        // options only while SSR is on and ray-traced reflections are not,
        // the AO options only without ray-traced GI.
        private static bool Applies(string key)
        {
            switch (key)
            {
                case nameof(GraphicsConfig.EnableScreenSpaceReflections):
                    return !RtReflectionsOn;
                case nameof(GraphicsConfig.SSRQuality):
                case nameof(GraphicsConfig.SSRIterationCount):
                case nameof(GraphicsConfig.SSRStepSize):
                case nameof(GraphicsConfig.SSRMaxDistance):
                    return GraphicsConfig.EnableScreenSpaceReflections.Value && !RtReflectionsOn;
                case nameof(GraphicsConfig.AOSampleCount):
                case nameof(GraphicsConfig.AOFullResolution):
                    return !RtGiOn;
                case nameof(GraphicsConfig.WaterTessellation):
                case nameof(GraphicsConfig.TerrainTessellation):
                    // The tessellation knobs are listed only while the game's own tessellation is
                    // active.
                    return WorldSurfaceDials.VanillaTessellationActive;
                default:
                    return true;
            }
        }

        private static TuneKnob Make(ConfigEntryBase entry, string key, List<object> steps,
                                     Func<object, double> cost, int dir, Row row)
        {
            return new TuneKnob
            {
                Entry = entry,
                Key = key,
                Label = row != null ? row.Label : Humanize(key),
                Steps = steps.ToArray(),
                VisualWeight = row != null ? row.Weight : 1.0f,
                ChangesBrightness = row != null && row.Brightness,
                NeedsRestart = false,
                Reason = row != null ? row.Reason : "no row: an average weight",
                CostOf = cost,
                Direction = dir,
            };
        }

        private static string Humanize(string key)
        {
            // The field's own name, split for reading.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // A space goes before a capital that follows a non-capital. After the first
                // character, a capital stays a capital only when it follows another capital. For
                // example, "PointLightLimit" gives "Point light limit", and "SSRStepSize" gives
                // "SSRStep size", with the run of capitals staying joined to the next word.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1])) sb.Append(' ');
                sb.Append(i == 0 || (char.IsUpper(c) && i > 0 && char.IsUpper(key[i - 1])) ? c : char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        // A preset value as the config entry holds it: enums by the entry's
        // own enum type, everything else converted to the entry's type.
        internal static object ToEntryValue(ConfigEntryBase entry, object presetValue)
        {
            var t = entry.SettingType;
            // Enums go through their number, so a preset value of another enum type, or a plain
            // integer, maps across by value. Convert.ChangeType rounds a double into an integer
            // type with ties to even, so 2.5 becomes 2. It throws when no conversion exists.
            return t.IsEnum
                ? Enum.ToObject(t, Convert.ToInt32(presetValue, CultureInfo.InvariantCulture))
                : Convert.ChangeType(presetValue, t, CultureInfo.InvariantCulture);
        }

        private sealed class Row
        {
            public readonly string Key, Label;
            public readonly string Reason;
            public readonly float Weight;
            public readonly bool Brightness, UnlimitedIsMax;
            public Row(string key, string label, float weight, string reason,
                       bool brightness = false, bool unlimitedIsMax = false)
            {
                Key = key; Label = label; Weight = weight; Reason = reason;
                Brightness = brightness; UnlimitedIsMax = unlimitedIsMax;
            }
        }

        // The entry's cost per step: an enum by its place in EnumOrder (its
        // number otherwise), a boolean with false cheaper, a number by its
        // value (a negative "unlimited" as the most expensive where asked).
        private static Func<object, double> CostKey(Type type, bool unlimitedIsMax)
        {
            if (type.IsEnum)
            {
                object[] order;
                if (!EnumOrder.TryGetValue(type, out order))
                    return v => Convert.ToDouble(v, CultureInfo.InvariantCulture);
                return v =>
                {
                    int i = Array.IndexOf(order, v);
                    // Values absent from the order are shifted by 1000, so they sort after every
                    // listed value and among themselves by number.
                    return i < 0 ? Convert.ToDouble(v, CultureInfo.InvariantCulture) + 1000.0 : i;
                };
            }
            if (type == typeof(bool))
                return v => (bool)v ? 1.0 : 0.0;
            return v =>
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // Example: with unlimitedIsMax, a limit of -1 costs 1e9, above any real count.
                // Without it, -1 would sort as the cheapest step.
                return unlimitedIsMax && d < 0 ? 1e9 : d;
            };
        }

        // The step order: cheapest first, by direction times cost.
        private static void Order(List<object> steps, Func<object, double> cost, int dir)
        {
            steps.Sort(delegate(object a, object b)
            {
                // List.Sort is not stable, so two steps of equal cost can come out in either
                // order.
                return (dir * cost(a)).CompareTo(dir * cost(b));
            });
        }

        // Whether two config values mean the same step, compared by their
        // serialised forms: "3" and "3.0" are the same value, yet
        // object.Equals separates them.
        internal static bool SameStep(ConfigEntryBase entry, object a, object b)
        {
            // Two nulls are the same step; a null and a value never are.
            if (a == null || b == null) return Equals(a, b);
            var kind = MigrationRule.KindOf(entry.SettingType);
            return MigrationRule.SameValue(Text(entry, a), Text(entry, b), kind);
        }

        // The entry's own serialised form: how a step is shown and compared.
        internal static string Text(ConfigEntryBase entry, object v)
        {
            return BepInEx.Configuration.TomlTypeConverter.ConvertToString(v, entry.SettingType);
        }

        private static void AddDistinct(List<object> steps, object v, ConfigEntryBase entry)
        {
            // Clamping happens here so that both the comparison below and the stored step see a
            // value the entry can actually hold.
            if (entry.Description?.AcceptableValues != null)
                v = entry.Description.AcceptableValues.Clamp(v);
            foreach (var s in steps) if (SameStep(entry, s, v)) return;
            steps.Add(v);
        }

        // Places the player's own value among the steps, by its cost, once.
        private static void AddOwnValue(List<object> steps, ConfigEntryBase entry, Func<object, double> cost, int dir)
        {
            object now = entry.BoxedValue;
            foreach (var s in steps) if (SameStep(entry, s, now)) return;
            // Booleans are never inserted, because their step lists are built from both false and
            // true.
            if (entry.SettingType == typeof(bool)) return; // off/on: already both there
            double c = dir * cost(now), i = 0;
            while (i < steps.Count && dir * cost(steps[(int)i]) < c) i++;
            steps.Insert((int)i, now);
        }
    }

    // One knob: what it is, and its levels in cheapest-first order.
    public sealed class TuneKnob
    {
        public ConfigEntryBase Entry;
        public string Key = "";
        public string Label = "";
        public IReadOnlyList<object> Steps = Array.Empty<object>();
        public float VisualWeight = 1.0f;
        public bool ChangesBrightness;
        public bool NeedsRestart;
        public string Reason = "";

        // Cost of a step, and which way the steps run.
        internal Func<object, double> CostOf;
        internal int Direction = 1; // +1: steps run cheapest to most expensive

        // The step the entry currently holds, or the nearest one.
        public int CurrentStep()
        {
            // With no entry or no steps this returns 0, which is not a valid index when Steps is
            // empty.
            if (Entry == null || Steps.Count == 0) return 0;

            object cur = Entry.BoxedValue;
            for (int i = 0; i < Steps.Count; i++)
                if (TuneKnobs.SameStep(Entry, Steps[i], cur)) return i;

            // Not one of the steps: the nearest by cost.
            if (CostOf == null) return 0;
            int best = 0;
            // The distance uses raw cost without Direction, since only its size matters. On a tie
            // the first, lower index wins.
            double bestDist = double.MaxValue, here = CostOf(cur);
            for (int i = 0; i < Steps.Count; i++)
            {
                double dist = Math.Abs(CostOf(Steps[i]) - here);
                if (dist < bestDist) { bestDist = dist; best = i; }
            }
            return best;
        }

        public string StepText(int index)
        {
            // An out-of-range index gives an empty string rather than throwing.
            return index < 0 || index >= Steps.Count ? "" : TuneKnobs.Text(Entry, Steps[index]);
        }

        public override string ToString()
        {
            return Key + ": " + string.Join(" < ", Steps.Select(s => TuneKnobs.Text(Entry, s)));
        }
    }
}
