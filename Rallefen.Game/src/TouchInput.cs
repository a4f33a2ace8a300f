/*
 * Merges mouse and touchscreen input into one pointer snapshot per frame, plus two-finger pinch,
 * pan and twist values. Every public getter calls Refresh, which rebuilds the state once per frame
 * from Mouse.current when touch is inactive, or from Touchscreen.current otherwise. In touch mode
 * one finger drives the pointer. Extra contacts lock it until every finger lifts. Two held fingers
 * feed GestureSample unless the gesture began over UI, as judged by the caller-supplied OverUI.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;
namespace Rallefen.Game {
	public static class TouchInput {
		public sealed class PointerState {
			public bool Present, Held, Down, Up, RightUp, MiddleHeld, RightHeld, AnyDown;
			public Vector2 Position, Delta;
			public float Scroll;
		}
		static readonly PointerState pointer = new PointerState();
		/// <summary>
		/// True when the process was started with a "-touch" argument; it feeds Active and
		/// SimulateTouch.
		/// </summary>
		static readonly bool commandTouch = Array.IndexOf(Environment.GetCommandLineArgs(), "-touch") >= 0;
		/// <summary>
		/// frame holds the last refreshed Time.frameCount. primaryId is the touchId driving the
		/// pointer, or -1 when there is none. pairA and pairB are the touchIds of last frame's
		/// two-finger pair.
		/// </summary>
		static int frame = -1, primaryId = -1, pairA = -1, pairB = -1;
		/// <summary>
		/// locked keeps Held false and Cancelled true until all fingers lift. blocked suppresses
		/// gesture sampling for the current two-finger contact.
		/// </summary>
		static bool locked, blocked, primaryOverUi, cancelled;
		static float pinch = 1, twist;
		static Vector2 previousA, previousB, pan;
		public static bool Active => Application.isMobilePlatform || commandTouch || ForceTouch;
		public static Vector2 TapPosition { get; private set; }
		public static float TapTime { get; private set; }
		public static float TapMoved { get; private set; }
		/// <summary>
		/// Reports true on every frame while locked, not only on the frame the cancel happened.
		/// </summary>
		public static bool Cancelled { get { Refresh(); return locked || cancelled; } }
		public static float PinchRatio { get { Refresh(); return pinch; } }
		public static Vector2 TwoFingerPan { get { Refresh(); return pan; } }
		public static float TwistDegrees { get { Refresh(); return twist; } }
		public static PointerState Pointer { get { Refresh(); return pointer; } }
		public static bool Present => Pointer.Present;
		public static Vector2 Position => Pointer.Position;
		public static Vector2 Delta => Pointer.Delta;
		public static bool Held => Pointer.Held;
		public static bool Down => Pointer.Down;
		public static bool Up => Pointer.Up;
		public static bool RightUp => Pointer.RightUp;
		public static bool MiddleHeld => Pointer.MiddleHeld;
		public static bool RightHeld => Pointer.RightHeld;
		public static float Scroll => Pointer.Scroll;
		public static bool AnyDown => Pointer.AnyDown;
		public static bool ForceTouch;
		public static Func<Vector2, bool> OverUI;
		public static bool OneFingerPan;
		public static bool ShowTouches;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void SimulateTouch() {
			if (commandTouch && !Application.isMobilePlatform) TouchSimulation.Enable();
		}
		/// <summary>
		/// Returns old distance over new distance, so spreading fingers from 100 to 200 apart gives
		/// 0.5. It returns 1 when either distance is under .001.
		/// </summary>
		public static float SpanRatio(Vector2 oldA, Vector2 oldB, Vector2 a, Vector2 b) {
			float oldSpan = Vector2.Distance(oldA, oldB), span = Vector2.Distance(a, b);
			return oldSpan > .001f && span > .001f ? oldSpan / span : 1;
		}
		/// <summary>
		/// Averages the movement of both points: if a moves (10,0) and b stays put, the pan is
		/// (5,0).
		/// </summary>
		public static Vector2 MidpointPan(Vector2 oldA, Vector2 oldB, Vector2 a, Vector2 b) {
			return (a + b - oldA - oldB) * .5f;
		}
		/// <summary>
		/// Gives the signed turn of the A-to-B vector, wrapped by DeltaAngle into -180..180, so a
		/// turn from 170 to -170 degrees gives 20. Near-zero vectors give 0.
		/// </summary>
		public static float AngleChange(Vector2 oldA, Vector2 oldB, Vector2 a, Vector2 b) {
			var oldVector = oldB - oldA;
			var vector = b - a;
			return oldVector.sqrMagnitude < 1e-6f || vector.sqrMagnitude < 1e-6f ? 0 : Mathf.DeltaAngle(Mathf.Atan2(oldVector.y, oldVector.x) * Mathf.Rad2Deg, Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg);
		}
		/// <summary>
		/// moved is in the same position units as TapMoved, and seconds is elapsed time.
		/// </summary>
		public static bool IsTap(float moved, float seconds) {
			return moved < 12 && seconds < .6f;
		}
		public static Vector2 RawGui { get; private set; }
		/// <summary>
		/// Moves the current IMGUI mouse event to the touch pointer and keeps the event's original
		/// screen position in RawGui. The y value is flipped because GUI y grows downward.
		/// </summary>
		public static void FixGuiEvent() {
			var e = Event.current;
			if (!Active || e == null || !e.isMouse) return;
			var state = Pointer;
			// Still runs on the release frame, so the up event lands where the finger lifted.
			if (!state.Present && !state.Up) return;
			RawGui = GUIUtility.GUIToScreenPoint(e.mousePosition);
			e.mousePosition = GUIUtility.ScreenToGUIPoint(new Vector2(state.Position.x, Screen.height - state.Position.y));
		}
		public static void GestureSample(Vector2 oldA, Vector2 oldB, Vector2 a, Vector2 b) {
			pinch = SpanRatio(oldA, oldB, a, b);
			pan = MidpointPan(oldA, oldB, a, b);
			twist = AngleChange(oldA, oldB, a, b);
		}
		static void Refresh() {
			if (frame == Time.frameCount) return;
			frame = Time.frameCount;
			// Edge flags and gesture values are cleared first so that each frame reports only its
			// own presses and motion.
			cancelled = pointer.Down = pointer.Up = pointer.AnyDown = pointer.RightUp = false;
			pointer.MiddleHeld = pointer.RightHeld = false;
			pointer.Delta = Vector2.zero; pointer.Scroll = 0; pinch = 1; pan = Vector2.zero; twist = 0;
			if (!Active) {
				var mouse = Mouse.current;
				pointer.Present = mouse != null; pointer.Held = mouse != null && mouse.leftButton.isPressed;
				if (mouse == null) return;
				pointer.Position = mouse.position.ReadValue(); pointer.Delta = mouse.delta.ReadValue();
				pointer.Down = mouse.leftButton.wasPressedThisFrame; pointer.Up = mouse.leftButton.wasReleasedThisFrame;
				// A right release counts only if the mouse moved under 2 units this frame.
				pointer.RightUp = mouse.rightButton.wasReleasedThisFrame && pointer.Delta.sqrMagnitude < 4f;
				pointer.MiddleHeld = mouse.middleButton.isPressed; pointer.RightHeld = mouse.rightButton.isPressed;
				pointer.Scroll = mouse.scroll.ReadValue().y;
				pointer.AnyDown = pointer.Down || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame || mouse.forwardButton.wasPressedThisFrame || mouse.backButton.wasPressedThisFrame;
				return;
			}
			var screen = Touchscreen.current;
			int active = 0, contacts = 0;
			TouchControl first = null, second = null, primary = null;
			TouchControl cancelControl = null;
			// contacts also counts presses that began and ended this frame, while active counts
			// only fingers still down. first and second are the first two pressed touches found,
			// and cancelControl ends as the last touch pressed this frame.
			if (screen != null) foreach (var touch in screen.touches) {
				if (touch.press.wasPressedThisFrame) { pointer.AnyDown = true; cancelControl = touch; }
				if (touch.press.isPressed || touch.press.wasPressedThisFrame) contacts++;
				if (touch.touchId.ReadValue() == primaryId) primary = touch;
				if (touch.press.isPressed) { active++; if (first == null) first = touch; else if (second == null) second = touch; }
			}
			bool previousHeld = pointer.Held;
			cancelled = previousHeld && primary != null && primary.phase.ReadValue() == UnityEngine.InputSystem.TouchPhase.Canceled;
			if (cancelled) locked = true;
			// TapMoved adds up the path length travelled, not the net displacement.
			if (previousHeld && primary != null) {
				var next = primary.position.ReadValue();
				pointer.Delta = next - pointer.Position;
				TapMoved += pointer.Delta.magnitude;
				pointer.Position = next;
			}
			// The pointer locks when there is more than one contact, when the single held finger
			// is not the primary, or when another finger presses while one is held.
			if (contacts > 1 || previousHeld && active == 1 && first.touchId.ReadValue() != primaryId || previousHeld && cancelControl != null && cancelControl.touchId.ReadValue() != primaryId) locked = true;
			if (locked) cancelled = true;
			pointer.Held = !locked && active == 1 && (previousHeld || primaryId < 0);
			pointer.Up = previousHeld && !pointer.Held;
			// A new hold adopts the first finger. TapMoved starts at the distance from that
			// touch's start position, which covers motion before the hold began.
			if (pointer.Held && !previousHeld) {
				primaryId = first.touchId.ReadValue(); pointer.Position = first.position.ReadValue(); pointer.Delta = Vector2.zero; pointer.Down = true;
				TapPosition = first.startPosition.ReadValue(); TapTime = Time.unscaledTime; TapMoved = Vector2.Distance(TapPosition, pointer.Position);
				primaryOverUi = OverUI != null && OverUI(TapPosition);
			} if (!locked && !previousHeld && active == 0 && contacts == 1 && cancelControl != null && cancelControl.phase.ReadValue() == UnityEngine.InputSystem.TouchPhase.Ended) {
				pointer.Down = pointer.Up = true; pointer.Position = cancelControl.position.ReadValue();
				TapPosition = cancelControl.startPosition.ReadValue(); TapTime = Time.unscaledTime; TapMoved = Vector2.Distance(TapPosition, pointer.Position);
			}
			pointer.Present = active > 0 || pointer.Up || pointer.AnyDown;
			if (active == 2) {
				var a = first.position.ReadValue(); var b = second.position.ReadValue();
				int aId = first.touchId.ReadValue(), bId = second.touchId.ReadValue();
				// While the pair of touchIds is new, it is not sampled because the previous
				// positions belong to other fingers. If it starts over UI, it stays blocked until
				// every finger lifts.
				if (pairA != aId || pairB != bId) blocked |= primaryOverUi || OverUI != null && (OverUI(a) || OverUI(b));
				else if (!blocked) GestureSample(previousA, previousB, a, b);
				previousA = a; previousB = b; pairA = aId; pairB = bId;
			} else pairA = pairB = -1;
			if (!pointer.Held) OneFingerPan = false;
			// Lifting every finger clears all locks and frees the primary slot.
			if (active == 0) primaryOverUi = blocked = locked = false;
			if (active == 0) primaryId = -1;
		}
	}
}
