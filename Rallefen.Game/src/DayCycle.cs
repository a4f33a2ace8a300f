/*
 * Each frame this picks an hour, blends the two neighbouring entries of a nine-entry mood table,
 * and pushes the result into the sky material, the sun and fill lights, the ambient and fog
 * colours and the colour grade. The hour comes from the -hour override if given, then the view's
 * demo hour, then the game clock. Init must run first, because until it stores the owner ApplyHour
 * does nothing, and nothing runs at all while the classic look is on. An execution order of -100
 * makes Update run ahead of default-order scripts, so readers of the static glow and lamp levels
 * see this frame's values.
 */
using System.Globalization;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rallefen.Game
{
	// Drives the sky, the light and the grade from the clock in GameState.
	// No controls: phases go by on their own.
	//
	// In the classic look nothing here runs. "-hour N" on the command line
	// freezes the day at N o'clock, for render checks.
	[DefaultExecutionOrder(-100)]
	public sealed class DayCycle : MonoBehaviour
	{
		/// <summary>
		/// One full set of lighting targets. Weights and skyExposure go to the sky shader, and
		/// glow, lanterns, windows and rooms are only exposed through the static properties.
		/// </summary>
		struct Mood
		{
			public Vector4 weights;
			public Color sun, fill, ambientSky, equator, ground, fog;
			public float skyExposure, sunIntensity, shadows, fillIntensity;
			public float exposure, temperature, tint;
			public Color splitShadows, highlights;
			public float bloom, vignette;
			public float glow, lanterns, windows, rooms;

			/// <summary>
			/// Blends every field linearly: a t of 0 gives a, and 1 gives b.
			/// </summary>
			public static Mood Lerp(Mood a, Mood b, float t)
			{
				return new Mood
				{
					weights = Vector4.Lerp(a.weights, b.weights, t),
					skyExposure = Mathf.Lerp(a.skyExposure, b.skyExposure, t),
					sun = Color.Lerp(a.sun, b.sun, t),
					sunIntensity = Mathf.Lerp(a.sunIntensity, b.sunIntensity, t),
					shadows = Mathf.Lerp(a.shadows, b.shadows, t),
					fill = Color.Lerp(a.fill, b.fill, t),
					fillIntensity = Mathf.Lerp(a.fillIntensity, b.fillIntensity, t),
					ambientSky = Color.Lerp(a.ambientSky, b.ambientSky, t),
					equator = Color.Lerp(a.equator, b.equator, t),
					ground = Color.Lerp(a.ground, b.ground, t),
					fog = Color.Lerp(a.fog, b.fog, t),
					exposure = Mathf.Lerp(a.exposure, b.exposure, t),
					temperature = Mathf.Lerp(a.temperature, b.temperature, t),
					tint = Mathf.Lerp(a.tint, b.tint, t),
					splitShadows = Color.Lerp(a.splitShadows, b.splitShadows, t),
					highlights = Color.Lerp(a.highlights, b.highlights, t),
					bloom = Mathf.Lerp(a.bloom, b.bloom, t),
					vignette = Mathf.Lerp(a.vignette, b.vignette, t),
					glow = Mathf.Lerp(a.glow, b.glow, t),
					lanterns = Mathf.Lerp(a.lanterns, b.lanterns, t),
					windows = Mathf.Lerp(a.windows, b.windows, t),
					rooms = Mathf.Lerp(a.rooms, b.rooms, t),
				};
			}
		}

		static readonly int WeightsId = Shader.PropertyToID("_Weights");
		static readonly int ExposureId = Shader.PropertyToID("_Exposure");
		/// <summary>
		/// Set by Init, and cleared in OnDestroy only by the same instance.
		/// </summary>
		static DayCycle active;

		// The moods round the day, from midnight back to midnight.
		static readonly Mood[] Keys =
		{
			Night(), Night(), Dawn(), Day(), Day(), Sunset(), Dusk(), Night(), Night(),
		};

		GameBootstrap game;
		Material sky, previousSky;
		float lastHour = float.NaN;
		float? frozenHour;
		Mood current;

		/// <summary>
		/// When no cycle is active, these report 1.
		/// </summary>
		public static float Glow => active != null ? active.current.glow : 1f;
		public static float Lanterns => active != null ? active.current.lanterns : 1f;
		public static float Windows => active != null ? active.current.windows : 1f;
		public static float Rooms => active != null ? active.current.rooms : 1f;

		public void Init(GameBootstrap owner, string[] args)
		{
			game = owner;
			// The day freezes only if a parseable, finite number directly follows -hour. The
			// invariant culture makes "7.5" parse the same under any locale. Anything else leaves
			// the clock running.
			var at = System.Array.IndexOf(args, "-hour");
			if (at >= 0 && at + 1 < args.Length
				&& float.TryParse(
					args[at + 1], NumberStyles.Float,
					CultureInfo.InvariantCulture, out var hour)
				&& !float.IsNaN(hour) && !float.IsInfinity(hour))
			{
				frozenHour = DayCycleMath.Wrap(hour);
			}

			// Remembered so that OnDestroy can put it back.
			previousSky = RenderSettings.skybox;
			var source = Resources.Load<Material>("Environment/M_SkyCycle");
			if (source != null)
			{
				// A copy, so the per-frame SetVector and SetFloat calls never touch the loaded
				// asset. If the resource is missing, the skybox is left alone and the sky writes
				// are skipped.
				sky = new Material(source) { name = "Cielo del ciclo" };
				RenderSettings.skybox = sky;
			}

			active = this;
			// Applied at once so the first frame already shows the right hour.
			ApplyHour();
		}

		void Update() => ApplyHour();

		internal void ApplyHour()
		{
			if (game == null || SceneLook.Classic)
				return;

			// Priority order: the frozen hour, then the view's demo hour, then the game clock
			// reduced to a single day.
			var hour = DayCycleMath.Wrap(frozenHour
				?? game.View.DemoHour
				?? (float)(game.State.gameHours % 24));
			// Skips the work when the hour has moved by 0.005 or less, measured around the clock.
			// For example, going from 23.999 to 0.002 is 23.997 one way but 0.003 the other, so it
			// is skipped. Because lastHour starts as NaN, the first call always applies.
			if (!float.IsNaN(lastHour)
				&& Mathf.Min(Mathf.Abs(hour - lastHour), 24f - Mathf.Abs(hour - lastHour)) <= 0.005f)
			{
				return;
			}
			lastHour = hour;

			var m = DayCycleMath.Mood(hour);
			// DayCycleMath supplies the two neighbouring keys and how far between them the hour
			// lies.
			current = Mood.Lerp(Keys[m.From], Keys[m.To], m.Blend);

			if (sky != null)
			{
				sky.SetVector(WeightsId, current.weights);
				sky.SetFloat(ExposureId, current.skyExposure);
			}

			DayCycleMath.Direction(hour, out var pitch, out var heading);
			if (SceneLook.Sun != null)
			{
				SceneLook.Sun.color = current.sun;
				SceneLook.Sun.intensity = current.sunIntensity;
				SceneLook.Sun.shadowStrength = current.shadows;
				// Pitch and heading both come from the hour, so the sun's direction follows the
				// clock independently of the mood blend.
				SceneLook.Sun.transform.rotation =
					Quaternion.Euler(pitch, heading, 0f);
			}
			if (SceneLook.Fill != null)
			{
				SceneLook.Fill.color = current.fill;
				SceneLook.Fill.intensity = current.fillIntensity;
			}

			RenderSettings.ambientSkyColor = current.ambientSky;
			RenderSettings.ambientEquatorColor = current.equator;
			RenderSettings.ambientGroundColor = current.ground;
			RenderSettings.fogColor = current.fog;

			SceneLook.White.temperature.Override(current.temperature);
			SceneLook.White.tint.Override(current.tint);
			SceneLook.Split.shadows.Override(current.splitShadows);
			SceneLook.Split.highlights.Override(current.highlights);
			SceneLook.CycleGrade(current.exposure, current.bloom, current.vignette);
		}

		void OnDestroy()
		{
			if (active == this)
				active = null;
			if (sky != null)
			{
				// Restored only if nothing else has replaced the skybox in the meantime.
				if (RenderSettings.skybox == sky)
					RenderSettings.skybox = previousSky;
				Destroy(sky);
			}
		}

		static Mood Sunset() => new Mood
		{
			weights = new Vector4(0f, 1f, 0f, 0f),
			skyExposure = 1.0f,
			sun = new Color(1f, 0.87f, 0.70f), sunIntensity = 1.3f, shadows = 0.6f,
			fill = new Color(0.62f, 0.68f, 0.95f), fillIntensity = 0.22f,
			ambientSky = new Color(0.74f, 0.75f, 0.84f),
			equator = new Color(0.8f, 0.72f, 0.62f),
			ground = new Color(0.4f, 0.32f, 0.27f),
			fog = new Color(0.95f, 0.84f, 0.76f),
			exposure = -0.05f, temperature = 7f, tint = 3f,
			splitShadows = new Color(0.55f, 0.45f, 0.70f),
			highlights = new Color(1f, 0.88f, 0.74f),
			bloom = 0.5f, vignette = 0.20f,
			glow = 1f, lanterns = 0.4f, windows = 0.6f, rooms = 1f,
		};

		static Mood Day() => new Mood
		{
			weights = new Vector4(1f, 0f, 0f, 0f),
			skyExposure = 1.05f,
			sun = new Color(1f, 0.96f, 0.90f), sunIntensity = 1.25f, shadows = 0.65f,
			fill = new Color(0.72f, 0.78f, 1f), fillIntensity = 0.20f,
			ambientSky = new Color(0.72f, 0.78f, 0.88f),
			equator = new Color(0.78f, 0.74f, 0.68f),
			ground = new Color(0.38f, 0.33f, 0.29f),
			fog = new Color(0.86f, 0.9f, 0.95f),
			exposure = 0f, temperature = 2f, tint = 0f,
			splitShadows = Color.gray,
			highlights = Color.gray,
			bloom = 0.30f, vignette = 0.15f,
			glow = 0.5f, lanterns = 0f, windows = 0.1f, rooms = 0.55f,
		};

		/// <summary>
		/// Night fills the first two and the last two keys, so blends between those pairs stay pure
		/// night.
		/// </summary>
		static Mood Night() => new Mood
		{
			weights = new Vector4(0f, 0f, 1f, 0f),
			skyExposure = 0.95f,
			sun = new Color(0.55f, 0.62f, 0.92f), sunIntensity = 0.35f, shadows = 0.45f,
			fill = new Color(0.40f, 0.45f, 0.80f), fillIntensity = 0.15f,
			ambientSky = new Color(0.25f, 0.28f, 0.45f),
			equator = new Color(0.30f, 0.28f, 0.38f),
			ground = new Color(0.12f, 0.11f, 0.16f),
			fog = new Color(0.20f, 0.20f, 0.33f),
			exposure = -0.25f, temperature = -14f, tint = 4f,
			splitShadows = new Color(0.40f, 0.42f, 0.70f),
			highlights = new Color(1f, 0.86f, 0.66f),
			bloom = 0.85f, vignette = 0.28f,
			glow = 1.8f, lanterns = 1f, windows = 1.2f, rooms = 1.35f,
		};

		static Mood Dawn()
		{
			// Before sunrise proper: the sky warming while the sun is still
			// low. Built off Sunset so the two cannot drift apart.
			var dawn = Sunset();
			// Only these fields differ from Sunset. Fill, exposure, temperature, tint, the grade
			// colours, bloom, vignette and shadows keep Sunset's values, for example a temperature
			// of 7 and a bloom of 0.5.
			dawn.weights = new Vector4(0.15f, 0.70f, 0.15f, 0f);
			dawn.sun = new Color(1f, 0.78f, 0.70f);
			dawn.sunIntensity = 0.9f;
			dawn.ambientSky = new Color(0.79f, 0.72f, 0.83f);
			dawn.equator = new Color(0.84f, 0.69f, 0.67f);
			dawn.ground = new Color(0.43f, 0.31f, 0.30f);
			dawn.fog = new Color(0.93f, 0.80f, 0.80f);
			dawn.glow = 0.9f;
			dawn.lanterns = 0.5f;
			dawn.windows = 0.5f;
			dawn.rooms = 0.9f;
			return dawn;
		}

		static Mood Dusk()
		{
			// Halfway between Sunset and Night in every field. For example, sunIntensity is (1.3 +
			// 0.35) / 2 = 0.825 and the sky weights are (0, 0.5, 0.5, 0).
			var dusk = Mood.Lerp(Sunset(), Night(), 0.5f);
			return dusk;
		}
	}
}
