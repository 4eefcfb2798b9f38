/*
 * Shows one Inscription as a mesh with an optional point light. Rebuild places it, builds the mesh
 * and the first material, and sets up the light. Update folds fade-in, pulse, ghost and selection
 * into one brightness factor that Refresh applies, and Hit picks the inscription with a ray.
 */
using UnityEngine;

namespace RunicInscriptions
{
	/// <summary>
	/// GameObject-based view of an inscription.
	/// </summary>
	internal class InscriptionView : MonoBehaviour
	{
		public Inscription Data { get; private set; }
		public bool Ghost { get; private set; }
		public Vector2 Size { get; private set; }

		Mesh mesh;
		Material mat;
		MeshRenderer rend;
		Light glow;
		bool selected;
		/// <summary>Time the runes were kindled: during the first seconds
		/// they fade in.</summary>
		private float bornAt = -100f;
		const float FadeIn = 1.2f;

		/// <summary>
		/// Data must be set and the renderer added before Rebuild, which reads both; shadows are
		/// received but not cast.
		/// </summary>
		public void Init(Inscription ins, bool ghost)
		{
			Data = ins;
			Ghost = ghost;
			gameObject.AddComponent<MeshFilter>();
			rend = gameObject.AddComponent<MeshRenderer>();
			rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			rend.receiveShadows = true;
			Rebuild();
		}

		/// <summary>
		/// Until this is called, bornAt stays at -100, so Update sees an age already past FadeIn
		/// and shows the runes at full strength at once.
		/// </summary>
		public void Kindle() { bornAt = Time.time; }

		public void SetSelected(bool on) { selected = on; Refresh(); }

		public void Rebuild()
		{
			transform.SetPositionAndRotation(Data.Position, Data.Rotation);
			Vector2 size;
			// The current mesh goes back to the builder and its result is kept; Size comes out
			// with it and is used by Hit and by the light offset.
			mesh = InscriptionBuilder.BuildMesh(Data, transform, out size, mesh);
			Size = size;
			GetComponent<MeshFilter>().sharedMesh = mesh;
			if (mat == null)
			{
				mat = InscriptionBuilder.BuildMaterial(Data.Style);
				rend.sharedMaterial = mat;
			}
			UpdateLight();
			Refresh();
		}

		/// <summary>Moves the inscription (text conforming to a surface is
		/// rebuilt).</summary>
		public void MoveTo(Vector3 pos, Quaternion rot)
		{
			Data.Position = pos;
			Data.Rotation = rot;
			// Conforming surface text is shaped by where it sits, so moving it needs a new mesh;
			// other text only moves its transform.
			if (Data.OnSurface && Data.Style.Conform)
				Rebuild();
			else
				transform.SetPositionAndRotation(pos, rot);
		}

		private void UpdateLight()
		{
			var st = Data.Style;
			if (!st.Light || st.Brightness <= 0f || Ghost)
			{
				if (glow != null) Destroy(glow.gameObject);
				glow = null;
				return;
			}
			if (glow == null)
			{
				var go = new GameObject("Light");
				go.transform.SetParent(transform, false);
				glow = go.AddComponent<Light>();
				glow.type = LightType.Point;
				glow.shadows = LightShadows.None;
				glow.renderMode = LightRenderMode.Auto;
			}
			// Local -z is the side Hit treats as the front. The offset is a quarter of the size's
			// diagonal, clamped to 0.15..1, so about 0.56 for a 2 by 1 text.
			glow.transform.localPosition = new Vector3(0f, 0f,
				-Mathf.Clamp(Size.magnitude * 0.25f, 0.15f, 1f));
			glow.color = st.Color;
			glow.range = st.LightRange;
			// Brightness is a relative unit; capped at 6.
			glow.intensity = st.LightIntensity * Mathf.Min(st.Brightness, 6f) / 4f;
		}

		private void Refresh(float factor = 1f)
		{
			InscriptionBuilder.Apply(mat, Data.Style, factor);
			if (glow != null)
				glow.intensity = Data.Style.LightIntensity
					* Mathf.Min(Data.Style.Brightness, 6f) / 4f * factor;
		}

		private void Update()
		{
			var st = Data.Style;
			float factor = 1f;
			float age = Time.time - bornAt;
			if (age < FadeIn)
				factor = Mathf.SmoothStep(0f, 1f, age / FadeIn);
			// The pulse term swings between 0.55 and 1 with a period of 2 / PulseSpeed seconds. On
			// unscaled time, ghosting adds a factor of 0.5 to 1 and selection one of 0.8 to 2.
			if (st.Pulse)
				factor *= 0.55f + 0.45f * (0.5f + 0.5f
					* Mathf.Sin(Time.time * Mathf.PI * 2f * st.PulseSpeed * 0.5f));
			if (Ghost) // pale, pulsing in real time: a preview
				factor *= 0.5f + 0.5f * Mathf.PingPong(Time.unscaledTime * 1.5f, 1f);
			if (selected)
				factor *= 1.4f + 0.6f * Mathf.Sin(Time.unscaledTime * 8f);
			// Refresh runs only while something animates; the extra 0.1 s past FadeIn lets one
			// last frame set the factor back to full.
			if (Ghost || selected || st.Pulse || age < FadeIn + 0.1f) Refresh(factor);
		}

		/// <summary>Hit test ray-rectangle in the inscription's plane (also
		/// from the back, unless it is single-sided on a surface).</summary>
		public bool Hit(Ray ray, out float distance)
		{
			distance = 0f;
			var plane = new Plane(-transform.forward, transform.position);
			// The front faces -forward. A ray that misses it or meets it from behind is retried on
			// the back plane, unless the text is single-sided on a surface.
			if (!plane.Raycast(ray, out distance) || Vector3.Dot(ray.direction, plane.normal) > 0f)
			{
				if (!Data.Style.DoubleSided && Data.OnSurface) return false;
				plane = new Plane(transform.forward, transform.position);
				if (!plane.Raycast(ray, out distance)) return false;
			}
			var local = transform.InverseTransformPoint(ray.GetPoint(distance));
			float pad = Data.Style.Size * 0.3f; // a bit of margin to click
			return Mathf.Abs(local.x) <= Size.x / 2f + pad
				&& Mathf.Abs(local.y) <= Size.y / 2f + pad;
		}

		private void OnDestroy()
		{
			if (mesh != null) Destroy(mesh);
			if (mat != null) Destroy(mat);
		}
	}
}
