/*
 * Builds a fixed pool of 24 dust particle systems in Awake and hands them out in turn from Puff,
 * which moves one system to the given point and emits a burst. All systems share one material
 * whose round texture is drawn in code. Emission is switched off, so particles only appear when
 * Puff emits them. The material and texture are created here, so OnDestroy frees them.
 */
using UnityEngine;

namespace Rallefen.Game
{
	// A little puff of dust when a building goes up and when a wing comes
	// down, so the change reads as something that happened somewhere rather
	// than as a model swapping over. The particle systems are pooled.
	public sealed class ConstructionEffects : MonoBehaviour
	{
		readonly ParticleSystem[] pool = new ParticleSystem[24];
		Material material;
		Texture2D texture;
		int next;

		void Awake()
		{
			// A soft round blob, made in code.
			texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
			var pixels = new Color[32 * 32];
			for (var y = 0; y < 32; y++)
			{
				for (var x = 0; x < 32; x++)
				{
					// Distance from the texture centre, scaled so that 1 is the edge. Pixel
					// (15,15) gives about 0.05 and an alpha of about 0.95, while (0,15) and the
					// corners reach 1 or more and come out fully clear.
					var d = new Vector2(x - 15.5f, y - 15.5f).magnitude / 15.5f;
					pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - d));
				}
			}
			texture.SetPixels(pixels);
			// No mipmaps, and the CPU copy is released because the pixels are never read again.
			texture.Apply(false, true);

			material = new Material(Shader.Find("Sprites/Default"))
			{
				mainTexture = texture,
			};

			for (var i = 0; i < pool.Length; i++)
			{
				var go = new GameObject("Construction dust");
				go.transform.SetParent(transform, false);
				var ps = go.AddComponent<ParticleSystem>();
				// Stopped and cleared right away so the new system sits idle until Puff uses it.
				ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

				var main = ps.main;
				main.loop = false;
				main.playOnAwake = false;
				// Room for two 9-particle bursts per system.
				main.maxParticles = 18;
				main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.85f);
				main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
				main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.36f);
				main.startColor = new Color(0.84f, 0.7f, 0.52f, 0.85f);
				main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.03f);
				// In world space, dust already in the air stays where it was when Puff later moves
				// the system somewhere else.
				main.simulationSpace = ParticleSystemSimulationSpace.World;

				var emission = ps.emission;
				emission.enabled = false;

				var shape = ps.shape;
				shape.shapeType = ParticleSystemShapeType.Hemisphere;
				shape.radius = 0.1f;

				var size = ps.sizeOverLifetime;
				// Particles grow from 0.6 to 1.5 times their start size over their life.
				size.enabled = true;
				size.size = new ParticleSystem.MinMaxCurve(
					1f,
					AnimationCurve.Linear(0f, 0.6f, 1f, 1.5f));

				var color = ps.colorOverLifetime;
				color.enabled = true;
				var gradient = new Gradient();
				gradient.SetKeys(
					new[]
					{
						new GradientColorKey(Color.white, 0f),
						new GradientColorKey(Color.white, 1f),
					},
					new[]
					{
						new GradientAlphaKey(0.9f, 0f),
						new GradientAlphaKey(0f, 1f),
					});
				color.color = gradient;

				go.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
				pool[i] = ps;
			}
		}

		public void Puff(Vector3 at)
		{
			var ps = pool[next];
			// Round robin: a system is handed out again only after 24 more puffs, so bursts in
			// quick succession use different systems.
			next = (next + 1) % pool.Length;
			ps.transform.position = at;
			if (!ps.isPlaying)
				ps.Play();
			ps.Emit(9);
		}

		void OnDestroy()
		{
			Destroy(material);
			Destroy(texture);
		}
	}
}
