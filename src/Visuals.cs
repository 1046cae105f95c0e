/*
 * Changes a companion's look without altering its shared materials, by writing colour and emission
 * overrides into per-slot property blocks, and adds child objects: a point light at the eye and a
 * looping particle aura. AddEyeGlow and AddAura return what they create so the caller can keep or
 * remove it, while Burst builds a standalone particle object that destroys itself after three
 * seconds. Only Burst checks for a headless host before creating anything.
 */
using System;
using UnityEngine;
using Jotunn.Managers;

namespace Companions
{
    /// <summary>
    /// The look of a companion: a skin tint, a coloured eye-light, a faint aura,
    /// and one-shot particle bursts (skipped on headless hosts).
    /// </summary>
    internal static class Visuals
    {
        /// <summary>
        /// Cached property ids avoid a string lookup for each material slot.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <param name="skin">Multiplied over the model's own colour (stone stays grey-ish under it).</param>
        public static void Tint(GameObject go, Color skin, int stage, int skinIndex)
        {
            // Only the model's own geometry; particle and line renderers are left alone.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r is ParticleSystemRenderer || r is LineRenderer) continue;
                // sharedMaterials is read so no per-renderer material copies are created;
                // overrides go through blocks instead.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Fetching the slot's existing block first keeps other overrides already set
                    // on it.
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block, i);
                    var m = mats[i];
                    if (m != null && m.HasProperty(ColorId))
                    {
                        var c = m.GetColor(ColorId);
                        // Skin 0 writes the material's own colour back, undoing an earlier tint;
                        // otherwise channels multiply, so (0.8, 0.6, 0.4) under (0.5, 1, 1)
                        // becomes (0.4, 0.6, 0.4) with the material's alpha.
                        block.SetColor(ColorId, skinIndex == 0 ? c : new Color(c.r * skin.r, c.g * skin.g, c.b * skin.b, c.a));
                    }
                    if (m != null && m.HasProperty(EmissionId))
                    {
                        // Skin 3 glows from stage 3 on; every other case has its emission set to black.
                        var em = stage >= 3 && skinIndex == 3 ? skin * 0.25f : Color.black;
                        // At stage 3 with skin 3, a skin of (1, 0.8, 0.4) glows at (0.25, 0.2,
                        // 0.1).
                        block.SetColor(EmissionId, em);
                    }
                    r.SetPropertyBlock(block, i);
                }
            }
        }

        /// <summary>A small point light at the eye (or the root when there is none), coloured by species.</summary>
        public static Light AddEyeGlow(Companion c)
        {
            // Falls back to the companion's root when it has no character or no eye transform.
            var head = c.Char != null && c.Char.m_eye != null ? c.Char.m_eye : c.transform;
            var go = new GameObject("NC_EyeGlow");
            // Parenting without keeping world position lets the zero local position place the
            // light exactly on the eye.
            go.transform.SetParent(head, false);
            go.transform.localPosition = Vector3.zero;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 1.6f;
            l.intensity = 1.1f;
            // Trolls get a cold blue; every other species, or a missing definition, gets warm
            // amber.
            l.color = c.Def != null && c.Def.Id == "troll" ? new Color(0.5f, 0.9f, 1f) : new Color(1f, 0.75f, 0.3f);
            l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>Little motes that breathe out of the creature and drift up; tinted by its own colour.</summary>
        public static GameObject AddAura(Companion c, Color tint)
        {
            var go = new GameObject("NC_Aura");
            go.transform.SetParent(c.transform, false);
            go.transform.localPosition = Vector3.up * 0.4f;
            var ps = go.AddComponent<ParticleSystem>();
            // Emission is stopped and cleared first because the duration cannot be set while a
            // system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.11f);
            // A plain white tint is swapped for warm amber so an untinted companion still shows
            // colour.
            var col = tint == Color.white ? new Color(1f, 0.8f, 0.45f) : tint;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(col.r, col.g, col.b, 0.9f), new Color(1f, 1f, 1f, 0.6f));
            // Negative gravity makes motes rise; world space leaves them trailing behind as the
            // companion moves.
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 14 per second and at most 2.4 s of life, about 34 motes are alive at once, under
            // this cap.
            main.maxParticles = 60;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var em = ps.emission;
            em.rateOverTime = 14f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.7f;
            var colOverT = ps.colorOverLifetime;
            colOverT.enabled = true;
            var g = new Gradient();
            // Colour runs from the tint to white while alpha fades in to 0.9 by a fifth of the
            // lifetime and back out to 0.
            g.SetKeys(new[] { new GradientColorKey(col, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
            colOverT.color = new ParticleSystem.MinMaxGradient(g);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            var sh = Shader.Find("Sprites/Default");
            // The renderer keeps its default material when the shader is not found.
            if (sh != null) pr.material = new Material(sh);
            ps.Play();
            return go;
        }

        /// <summary>A one-shot particle burst; skipped headless.</summary>
        public static void Burst(Vector3 at, Color c, int count)
        {
            if (GUIManager.IsHeadless()) return;
            var go = new GameObject("NC_Burst");
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
            main.startColor = c;
            main.gravityModifier = -0.2f;
            // The cap equals the single burst size, so exactly count particles spawn at time zero.
            main.maxParticles = count;
            var em = ps.emission;
            // Zero rate leaves the burst as the only emission.
            em.rateOverTime = 0;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.4f;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            var sh = Shader.Find("Sprites/Default");
            if (sh != null) pr.material = new Material(sh);
            ps.Play();
            // Three seconds outlasts the 0.5 s duration plus the 1.2 s longest lifetime.
            UnityEngine.Object.Destroy(go, 3f);
        }
    }
}
