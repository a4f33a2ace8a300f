using System;
using System.Collections.Generic;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>The street beyond the shop front. A taxi drives in for each cat that hails one or is brought,
    /// and drives off once its door has closed. A walk-in climbs a stool by the order board, updates it, walks
    /// back up the alley and is gone — nothing of him kept.</summary>
    public sealed class StreetView : MonoBehaviour
    {
        private GameBootstrap game; public void Init(GameBootstrap g) { game = g; }
        private GameState S => game.State; private HouseView View => game.View;
        private const float WalkX = -5.2f, TaxiSpeed = 3.8f, BrakeSeconds = 1f;

        // the door stands in front of the wait spot, one place is this far from the next, the stool this far ahead
        private const float DoorAhead = 0.55f, BoardAhead = 0.9f, StoolAhead = 0.45f;
        private int waiting;
        private Trip trip;

        /// <summary>
        /// Taxis only run when the lobby sits at x 0, level 0 and the house has a mailbox and a
        /// taxi prop; queued trips wait until then.
        /// </summary>
        public bool Available =>
            View != null && View.EnvMailbox != null && View.HasKitPiece("Prop_Taxi") && Navigation.Lobby(S) is { x: 0, level: 0 };

        /// <summary>
        /// A narrow road (under 9 deep) puts the kerb at its near edge; with no road, or a wider
        /// one, a fixed kerb line is used.
        /// </summary>
        private float Kerb => View.Road.HasValue && View.Road.Value.size.z < 9f ? View.Road.Value.min.z : 13.4f;
        /// <summary>The kerb point a cat aims for, by arrival order: 0 is the first place.</summary>
        private Vector3 WaitSpot(int place) { return OnGround(new Vector3(WalkX - place * BoardAhead, 0f, Kerb - StoolAhead)); }
        /// <summary>
        /// Half a unit above the ground, the same height every hard-coded path point uses.
        /// </summary>
        private Vector3 OnGround(Vector3 p) { return new Vector3(p.x, View.GroundY(p.x, p.z) + 0.5f, p.z); }
        public List<Vector3> PathToStop(Vector3 from, int place)
        {
            Vector3 stop = WaitSpot(place); var p = new List<Vector3>();
            p.Add(new Vector3(-0.8f, 0.5f, from.z));            // out through the alley exit, stepping off the tile
            p.Add(new Vector3(-4.6f, 0.5f, 2.9f));              // out of the passage, across the doorway
            p.Add(new Vector3(WalkX, 0.5f, 4.2f));              // down the outdoor corridor
            p.Add(new Vector3(WalkX, 0.5f, stop.z));            // along the kerb
            p.Add(stop);
            return p;
        }
        /// <summary>
        /// The stop path walked backwards: kerb, corridor, doorway, alley, door.
        /// </summary>
        public List<Vector3> PathToDoor(Vector3 from, Vector3 door)
        {
            var p = new List<Vector3>(); p.Add(new Vector3(WalkX, 0.5f, from.z)); p.Add(new Vector3(WalkX, 0.5f, 4.2f));
            p.Add(new Vector3(-4.6f, 0.5f, 2.9f)); p.Add(new Vector3(-0.8f, 0.5f, door.z)); p.Add(door);
            return p;
        }

        #region the taxi
        /// <summary>
        /// Each call hands out the next place number; places come back only as leaving cats have
        /// their doors closed in Done or their taxi leaves without them, never below zero.
        /// </summary>
        public int TakePlace() => waiting++;

        // ORDER OF ARRIVAL. Trips wait here in the order they were asked for; only one taxi is on the road at a time.
        private readonly Queue<Trip> trips = new Queue<Trip>();
        public void Hail(string catId) { trips.Enqueue(new Trip { catId = catId, leaving = true }); }
        public void Bring(string catId) { trips.Enqueue(new Trip { catId = catId, leaving = false }); }

        /// <summary>A cat being brought whose taxi has not yet started closing its door, or is still queued.</summary>
        public bool Riding(string catId)
        {
            if (trip != null && trip.catId == catId && !trip.leaving && trip.phase < 4) return true;
            foreach (var t in trips) if (t.catId == catId && !t.leaving) return true;
            return false;
        }

        public void Done(string catId)
        {
            // Only the trip for this very cat, and only while its door stands fully open, may be
            // closed; calls at any other time are ignored.
            if (trip == null || trip.catId != catId || trip.phase != 3) return;
            // out of the line along with the body: the cat behind is first for the next taxi, and that cannot be
            // said while this one still counts against his place
            if (trip.leaving) waiting = Mathf.Max(0, waiting - 1);
            Play(trip, "DoorClose"); trip.phase = 4; trip.until = Time.time + Length(trip, "DoorClose", 0.67f);
        }

        sealed class Trip
        {
            public string catId; public bool leaving; public Transform taxi; public Animator anim;
            public float stopX, x, speed, until;
            public int phase; // 0 driving in · 1 braking · 2 opening · 3 open · 4 closing · 5 driving out
            public bool told;
            public readonly Dictionary<string, float> lengths = new Dictionary<string, float>();
            public Vector3 doorLocal = new Vector3(0.7f, 0f, -0.4f);
        }

        private void StartTrip(Trip t)
        {
            Vector3 stop = WaitSpot(0);
            GameObject go = View.SpawnKitProp("Prop_Taxi", null, new Vector3(stop.x - 40f, 0f, stop.z + 1.6f));
            // With no taxi prop spawned, the trip just dequeued is dropped, not put back, and the
            // next one is tried on a later frame.
            if (go == null) { trip = null; return; }
            t.taxi = go.transform; t.taxi.rotation = Quaternion.Euler(0f, 90f, 0f); // nose along the road
            t.anim = go.GetComponentInChildren<Animator>();
            if (t.anim != null && t.anim.runtimeAnimatorController != null)
                foreach (AnimationClip c in t.anim.runtimeAnimatorController.animationClips)
                    t.lengths[c.name.Substring(c.name.LastIndexOf('_') + 1)] = c.length;
            // where the door stands in the model's own frame, so the taxi stops with the DOOR at the wait spot and
            // not wherever the body's origin happens to sit
            Transform d = FindNode(go.transform, "Door_RR");
            // The 0.4 back along z puts the aim point just behind the door node, the same offset
            // as the default used when no Door_RR node exists.
            if (d != null) t.doorLocal = t.taxi.InverseTransformPoint(d.position) + new Vector3(0f, 0f, -0.4f);
            t.doorLocal.y = 0f;
            // Subtracting the rotated door offset from the target places the body so that the
            // door, not the origin, lands DoorAhead in front of the first wait spot.
            Vector3 world = new Vector3(stop.x, 0f, stop.z + DoorAhead) - t.taxi.rotation * t.doorLocal;
            // The taxi starts 40 units up the road from its stop, and in phase 5 is removed once
            // 45 units past it.
            t.stopX = world.x; t.x = world.x - 40f;
            t.taxi.position = new Vector3(t.x, View.GroundY(world.x, world.z), world.z);
            t.speed = TaxiSpeed; t.phase = 0; Play(t, "Drive");
            trip = t;
        }

        private void StepTrip(float dt)
        {
            if (trip == null)
            {
                if (trips.Count == 0 || !Available) return;
                StartTrip(trips.Dequeue());
                if (trip == null) return;
            }
            // A taxi destroyed from outside ends its trip here, so the queue is not stuck behind
            // it.
            Trip t = trip; if (t.taxi == null) { trip = null; return; }
            float now = Time.time;
            switch (t.phase)
            {
                case 0: // driving down the road
                    // Braking starts 1.9 units short of the stop: at a steady 3.8 units a second
                    // slowing evenly to rest over 1 second, the taxi covers 3.8 × 1 / 2 = 1.9.
                    if (t.stopX - t.x <= 1.9f) { t.phase = 1; Play(t, "Brake"); } // brake distance for 3.8 m/s and 1 s
                    t.x = Mathf.Min(t.stopX, t.x + t.speed * dt);
                    break;
                case 1: // braking
                    float remaining = t.stopX - t.x, steady = TaxiSpeed;
                    // Speed is taken from distance left, v = √(2·3.8·d), so it falls smoothly to
                    // zero right at the stop; at d = 1.9 that gives about 3.8, matching the speed
                    // it had when braking began.
                    t.speed = Mathf.Sqrt(Mathf.Max(0f, 2 * steady * remaining)); // arriving at the stop, not still moving when he reaches it
                    // The 0.05 floor keeps the taxi creeping forward once speed nears zero, so it
                    // always reaches the stop instead of stalling a hair short of it.
                    t.x = Mathf.Min(t.stopX, t.x + Mathf.Max(0.05f, t.speed) * dt);
                    if (t.stopX - t.x < 0.01f)
                    {
                        t.x = t.stopX; t.speed = 0f;
                        // a hail waits for the passenger himself — opening for an empty kerb would step out onto no one
                        if (!t.leaving || CatWaiting(t)) { t.phase = 2; Play(t, "DoorOpen"); t.until = now + Length(t, "DoorOpen", 0.67f); }
                        else if (game.Crowd == null || game.Crowd.Get(t.catId) == null) { waiting = Mathf.Max(0, waiting - 1); t.phase = 5; Play(t, "Depart"); t.until = now + Length(t, "Depart", 1f); } // no passenger left to wait for
                    }
                    break;
                case 2:
                    if (now >= t.until) { t.phase = 3; Play(t, "DoorOpened"); t.told = false; }
                    break;
                case 3: // door open: hand the cat over once
                    if (!t.told)
                    {
                        // the spot on the kerb in front of the door
                        Vector3 at = t.taxi.TransformPoint(t.doorLocal); // the door, where it stands
                        Vector3 fore = OnGround(new Vector3(at.x, 0f, at.z - DoorAhead));
                        t.told = t.leaving ? game.Crowd.Board(t.catId, fore) : game.Crowd.Alight(t.catId, fore);
                        // A bring whose hand-over failed because the cat no longer exists closes
                        // the door itself; otherwise the taxi would stand open in phase 3 forever
                        // waiting for a Done that never comes.
                        if (!t.told && !t.leaving && game.Crowd.Get(t.catId) == null) Done(t.catId); // nowhere to step out, or the body is gone
                    }
                    break;
                case 4: // door closing
                    if (now >= t.until) { t.phase = 5; Play(t, "Depart"); t.until = now + Length(t, "Depart", 1f); }
                    break;
                case 5:
                    // Accelerates back to cruising speed over the length of the departure clip,
                    // taking no less than 0.3 seconds.
                    t.speed = Mathf.MoveTowards(t.speed, TaxiSpeed, TaxiSpeed / Mathf.Max(0.3f, Length(t, "Depart", 1f)) * dt);
                    t.x += t.speed * dt;
                    // The driving clip resumes only once departure has played out and cruising
                    // speed is reached, so it does not cut the departure short.
                    if (now >= t.until && t.anim != null && t.speed >= TaxiSpeed - 0.01f && !IsPlaying(t, "Drive")) Play(t, "Drive");
                    if (t.x > t.stopX + 45f) { Destroy(t.taxi.gameObject); trip = null; return; }
                    break;
            }
            Vector3 p = t.taxi.position; t.taxi.position = new Vector3(t.x, p.y, p.z);
            // the driving clip follows the taxi's speed while it is on; every other clip plays at its own pace
            if (t.anim != null)
                if ((t.phase == 0 || t.phase == 5) && IsPlaying(t, "Drive"))
                {
                    t.anim.speed = Mathf.Max(0.05f, t.speed / TaxiSpeed);
                }
                else t.anim.speed = 1f;
        }

        /// <summary>A cat is WAITING for this taxi, rather than having no kerb room.</summary>
        private bool CatWaiting(Trip t) { return game.Crowd != null && game.Crowd.Hailing(t.catId); }

        private static float Length(Trip t, string clip, float none) { return t.lengths.TryGetValue(clip, out float v) ? v : none; }
        private static void Play(Trip t, string state)
        {
            if (t.anim == null || !t.anim.HasState(0, Animator.StringToHash(state))) return;
            t.anim.Play(state, 0, 0f);
        }
        private static bool IsPlaying(Trip t, string state) { return t.anim != null && t.anim.GetCurrentAnimatorStateInfo(0).IsName(state); }
        private static Transform FindNode(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            return null;
        }
        #endregion

        #region the walk-in
        sealed class Visitor
        {
            public GameObject go; public CatLook look; public readonly List<Vector3> path = new List<Vector3>();
            public int index; public int phase; public float until;
            public GameObject stool; public bool swapped;
        }
        private Visitor visitor; private int seenBoard = -1;

        private void StepBoard(float dt)
        {
            // The first frame only records the current count, so board updates made before this
            // view existed bring no visitor.
            if (seenBoard < 0) seenBoard = S.boardUpdates;
            if (visitor == null && S.boardUpdates > seenBoard)
            {
                seenBoard = S.boardUpdates;
                // A visit skipped here, for lack of a board or while a friend is visiting, is not
                // made up later; the count is already taken.
                if (View.EnvOrderBoard != null && game.VisitingFriend == null) SpawnVisitor();
            }
            if (visitor == null) return;
            Visitor v = visitor; if (v.go == null) { visitor = null; return; }
            Transform t = v.go.transform; bool moving = false; float now = Time.time;
            switch (v.phase)
            {
                case 0: // walking to the stool, one further along the kerb than a cat's
                case 4: // and back, out through the alley exit and the door to the long way home
                    moving = WalkAlong(v, t, dt);
                    if (!moving && v.phase == 0)
                    {
                        t.rotation = Quaternion.LookRotation(Vector3.forward); // in over the kerb and under the board
                        v.stool = View.SpawnKitProp("Prop_StepStool", null, new Vector3(t.position.x, t.position.y - 0.5f, t.position.z + StoolAhead));
                        float appear = PlayProp(v.stool, "Appear"); v.phase = 1; v.until = now + appear;
                    }
                    else if (!moving && v.phase == 4) { Destroy(v.go); visitor = null; return; }
                    break;
                case 1: // climbing
                    if (now >= v.until) { PlayProp(v.stool, "Idle"); v.look.SetTool(art.tools, Profession.Builder, 1); v.look.ShowTool(true); v.phase = 2; v.until = now + Mathf.Max(1f, CatLook.ActLength("BoardUpdate")) + 0.15f; }
                    break;
                case 2: // reaching, and the board changing before he has got it down
                    // The notes change once, partway through the reach, rather than when the act
                    // ends.
                    if (!v.swapped && v.look.PastSwap("BoardUpdate")) { v.swapped = true; View.PopBoardNotes(); }
                    // The stool outlives its vanish clip slightly before being destroyed, and the
                    // cat moves on when 60% of it has played, at least 0.2 seconds.
                    if (now >= v.until) { v.look.ShowTool(false); float down = PlayProp(v.stool, "Vanish"); if (v.stool != null) Destroy(v.stool, down + 0.05f); v.phase = 3; v.until = now + Mathf.Max(0.2f, down * 0.6f); }
                    break;
                case 3: // on his own way
                    if (now >= v.until)
                    {
                        // past the other stool's place, in over the doorway, along the alley
                        v.path.Clear(); Vector3 at = t.position;
                        v.path.Add(new Vector3(-4.4f, 0.5f, at.z)); v.path.Add(new Vector3(-4.4f, 0.5f, 2.7f));
                        v.path.Add(new Vector3(WalkX, 0.5f, 4.2f)); v.path.Add(new Vector3(WalkX, 0.5f, Kerb - 0.6f)); v.path.Add(new Vector3(16.8f, 0.5f, Kerb - 0.6f));
                        v.index = 0; v.phase = 4;
                    }
                    break;
            }
            // the board act plays only while he is up on the stool reaching
            v.look.SetAct(v.phase == 2 ? "BoardUpdate" : null, true);
            v.look.Update(dt, moving, false, false, false, false, false, false);
            // Movement baked into the act is applied in the cat's own facing.
            Vector3 carry = v.look.TakeRootCarry(); if (carry != Vector3.zero) t.position += t.rotation * carry;
        }

        private void SpawnVisitor()
        {
            // The art is looked up only once; a failed load is not retried, and every later visit
            // is then skipped.
            if (!artTried) { artTried = true; art = Resources.Load<CatArt>("Cats/CatArt"); }
            if (art == null || art.controller == null || art.cats.Count == 0) return;
            CatArt.Entry pick = art.cats[UnityEngine.Random.Range(0, art.cats.Count)];
            if (pick.model == null) return;
            GameObject go = new GameObject("Board cat");
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * 0.5f;
            CatLook look = CatLook.Attach(go.transform, pick.model, art.controller, false, false, pick.fur, pick.eyes);
            if (look == null) { Destroy(go); return; }
            Visitor v = new Visitor { go = go, look = look };
            Vector3 stool = View.EnvOrderBoard.position; float door = stool.z - DoorAhead;
            Vector3 spot = new Vector3(stool.x, 0.5f, door - BoardAhead); // one further along the kerb than a cat's
            go.transform.position = OnGround(new Vector3(-12.2f, 0f, Kerb - 0.6f));   // end of the alley, kerbside
            v.path.Add(new Vector3(WalkX, 0.5f, Kerb - 0.6f));      // up the kerb to the door
            v.path.Add(new Vector3(WalkX, 0.5f, 4.2f));             // up the outdoor corridor
            v.path.Add(new Vector3(-4.4f, 0.5f, 2.7f));             // through the doorway into the alley
            v.path.Add(new Vector3(-4.4f, 0.5f, spot.z));           // along the passage wall
            v.path.Add(spot);                                        // past the other stool's kerb place, out of the doorway
            visitor = v;
        }

        private bool WalkAlong(Visitor v, Transform t, float dt)
        {
            if (v.index >= v.path.Count) return false;
            Vector3 target = v.path[v.index]; Vector3 d = target - t.position; d.y = 0f;
            float step = 1.4f * dt;
            // Reaching a point snaps onto it; false is returned after the last, which is how
            // phases 0 and 4 know the walk is over.
            if (d.magnitude <= step) { t.position = OnGround(target); v.index++; return v.index < v.path.Count; }
            t.position = OnGround(t.position + d.normalized * step);
            t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(d.normalized), Mathf.Clamp01(10f * dt));
            return true;
        }

        private static float PlayProp(GameObject prop, string state)
        {
            Animator a = prop != null ? prop.GetComponentInChildren<Animator>() : null;
            // A missing stool, animator or state counts as zero length, so the phases that wait on
            // it move on at once.
            if (a == null || a.runtimeAnimatorController == null || !a.HasState(0, Animator.StringToHash(state))) return 0f;
            a.Play(state, 0, 0f);
            foreach (AnimationClip c in a.runtimeAnimatorController.animationClips)
                if (c.name.EndsWith(state)) return c.length;
            // The state exists but no clip name ends with it, so half a second is assumed.
            return 0.5f;
        }
        #endregion

        private CatArt art; private bool artTried;

        private void Update()
        {
            if (game == null || S == null || View == null) return;
            float dt = Time.deltaTime;
            StepTrip(dt); StepBoard(dt);
        }
        private void LateUpdate() { if (visitor != null && visitor.look != null && visitor.go != null) visitor.look.LateUpdate(); }

        public void DemoBoard() { S.boardUpdates++; }
        public int DemoVisitorPhase => visitor?.phase ?? -1;
    }
}
