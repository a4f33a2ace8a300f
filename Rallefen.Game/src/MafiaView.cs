/*
 * Each frame, Update keeps the guard count equal to S.guards (zero while visiting a friend) and
 * places the guards at the lobby, or on the street when there is a mailbox. When S.mafiaDeliveries
 * rises and no courier is out, it spawns a courier carrying a gift. The courier walks to the door
 * and back while courierT runs from 0 to 1, and drops the gift at the halfway point. StepGift then
 * opens a kit gift after a delay and drives its light. Figures come from Rallefen, which records
 * the animators of kit models for Walk, and nothing runs before Init.
 */
namespace Rallefen.Game;

using System;
using System.Collections;
using System.Collections.Generic;
using Rallefen.Core;
using UnityEngine;
using CoreNav = Rallefen.Core.Navigation;

/// Mafia guards at the lobby door and a courier kitten that walks a gift up
/// to the door on each delivery.
public sealed class MafiaView : MonoBehaviour
{
    private GameBootstrap game;
    /// <summary>
    /// -1 means not yet synced, so the first Update adopts the current count and earlier deliveries
    /// spawn no courier.
    /// </summary>
    private int seenDeliveries = -1;
    private readonly List<GameObject> guards = new();
    private GameObject courier;
    private GameObject box;
    private bool giftModel;
    /// <summary>
    /// Time.time at which the dropped kit gift opens; -1 when no opening is pending.
    /// </summary>
    private float giftOpenAt = -1f;
    private Light giftLight;
    private Transform giftAnchor;
    /// <summary>
    /// Trip progress: 0 to 0.5 is walking in, 0.5 to 1 is walking back, and -1 means no courier is
    /// out; each unit takes 6 seconds.
    /// </summary>
    private float courierT = -1f;
    /// <summary>
    /// Only figures built from the kit model get an entry, so capsule figures count as having no
    /// animator.
    /// </summary>
    private readonly Dictionary<GameObject, Animator> animators = new();

    private GameState S => game.State;

    public void Init(GameBootstrap g) => game = g;

    // The cat model from CatArt's mafia set when present. Capsule fallback.
    private bool artTried;
    private CatArt art;

    /// <summary>
    /// Loads CatArt once, since artTried stops repeated loads even after a failure. It falls back
    /// to Capsule when the art or art.Mafia(number) is missing.
    /// </summary>
    private GameObject Rallefen(string name, Transform parent, int number)
    {
        if (!artTried) { artTried = true; art = Resources.Load<CatArt>("Cats/CatArt"); }
        GameObject scene = art != null ? art.Mafia(number) : null;
        if (scene == null) return Capsule(name, parent);
        Transform holder = new GameObject(name).transform;
        holder.SetParent(parent, false);
        GameObject model = Instantiate(scene, holder, false);
        // The model sits 0.5 below its holder, matching the 0.5 lift that Lobby and Ground add.
        model.transform.localPosition = new Vector3(0, -0.5f, 0);
        foreach (Collider c in model.GetComponentsInChildren<Collider>()) Destroy(c);
        Animator anim = model.GetComponentInChildren<Animator>()
                        ?? model.AddComponent<Animator>();
        // Every kit figure gets art.controller, whatever controller its model came with.
        anim.runtimeAnimatorController = art.controller;
        anim.applyRootMotion = false;
        // Keyed by the holder, which is the object that callers position and destroy.
        animators[holder.gameObject] = anim;
        return holder.gameObject;
    }

    // The kit prop's lid opens a moment after it's dropped, with its own
    // state machine; inside the box a gold light comes up.
    private void StepGift()
    {
        // Runs every frame once the light exists, so intensity follows the anchor's x scale: a
        // scale of 0.5 gives 1.
        if (giftLight != null && giftAnchor != null) giftLight.intensity = giftAnchor.localScale.x * 2f;
        // giftOpenAt is reset before anything else, so the opening happens once.
        if (giftOpenAt < 0f || Time.time < giftOpenAt || box == null) return;
        giftOpenAt = -1f;
        Animator anim = box.GetComponentInChildren<Animator>();
        if (anim != null && anim.runtimeAnimatorController != null)
        {
            anim.Play("Open", 0, 0);
            float len = 0f;
            // Takes the length of the last clip whose name ends in Open; with no match it stays 0,
            // and Opened follows almost at once.
            foreach (AnimationClip clip in anim.runtimeAnimatorController.animationClips)
                if (clip.name.EndsWith("Open")) len = clip.length;
            StartCoroutine(AfterOpen(anim, len));
        }
        // Every transform named Light_Gift gets a point light starting at zero intensity; if
        // several match, the anchor and light end up on the last one.
        foreach (Transform t in box.GetComponentsInChildren<Transform>(true))
        {
            if (t.name != "Light_Gift") continue;
            giftAnchor = t;
            giftLight = t.gameObject.AddComponent<Light>();
            giftLight.type = LightType.Point;
            giftLight.color = new Color(1f, 0.8f, 0.4f);
            giftLight.range = 2.5f;
            giftLight.intensity = 0f;
            giftLight.shadows = LightShadows.None;
        }
        // Reached only for the kit gift, because giftOpenAt is set only when giftModel is true.
        game.View.CoinPop(box.transform.position + Vector3.up * 0.4f, 6);
    }

    private IEnumerator AfterOpen(Animator anim, float len)
    {
        yield return new WaitForSeconds(len);
        if (anim != null) anim.Play("Opened", 0, 0);
    }

    /// <summary>
    /// Does nothing for capsule figures or models without a controller.
    /// </summary>
    private void Walk(GameObject who, bool moving)
    {
        if (who != null && animators.TryGetValue(who, out Animator anim)
            && anim != null && anim.runtimeAnimatorController != null)
            anim.SetFloat("Speed", moving ? 1f : 0f);
    }

    // Black body, a dark hat and black glasses.
    private static GameObject Capsule(string name, Transform parent)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
        go.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Hex("#1d1d22"));
        GameObject hat = Palette.Box("Hat", go.transform, new Vector3(0, 1.05f, 0), new Vector3(1.1f, 0.12f, 1.1f), Palette.Hex("#2b2b33"), false);
        Palette.Box("Hat top", hat.transform, new Vector3(0, 2.6f, 0), new Vector3(0.65f, 5f, 0.65f), Palette.Hex("#2b2b33"), false);
        Palette.Box("Glasses", go.transform, new Vector3(0, 0.55f, -0.42f), new Vector3(0.8f, 0.14f, 0.1f), Palette.Hex("#0a0a0a"), false);
        return go;
    }

    /// <summary>
    /// Places a point relative to the lobby module's cell. For a module at x 2, level 1, with cell
    /// width 4 and level height 3, the result is (8 + x, 3.5, z). z is passed through unchanged,
    /// and the result is Vector3.zero when there is no lobby.
    /// </summary>
    private Vector3 Lobby(float x, float z)
    {
        ModuleInstance m = CoreNav.Lobby(S);
        float wid = game.Rules.plot.cellWidth;
        return m != null
            ? new Vector3(m.x * wid + x, m.level * game.Rules.plot.levelHeight + 0.5f, z)
            : Vector3.zero;
    }

    // Outdoors when the view has a street with a mailbox.
    private bool Outdoors => game.View != null && game.View.EnvMailbox != null;
    /// <summary>
    /// Uses the ground height under (x, z), lifted 0.5 like Lobby, or 0 when there is no view.
    /// </summary>
    private Vector3 Ground(float x, float z) => new Vector3(
        x, (game.View != null ? game.View.GroundY(x, z) : 0f) + 0.5f, z);

    private void Update()
    {
        if (game == null || S == null) return;
        StepGift();

        // Guards at the lobby door, none while visiting a friend.
        int want = game.VisitingFriend == null ? S.guards : 0;
        while (guards.Count < want) guards.Add(Rallefen("Mafia guard", transform, 205));
        // Removes from the end, dropping the animator entry before destroying the guard.
        while (guards.Count > want) { animators.Remove(guards[guards.Count - 1]); Destroy(guards[guards.Count - 1]); guards.RemoveAt(guards.Count - 1); }
        for (int i = 0; i < guards.Count; i++)
        {
            // Outdoors the guards line up along z, 1.1 apart; in the lobby they line up along x,
            // 0.9 apart.
            guards[i].transform.position = Outdoors
                ? Ground(-1.1f, 1.6f + i * 1.1f)
                : Lobby(1.2f + i * 0.9f, 1.4f);
            // They face outward, a little restless.
            guards[i].transform.rotation = Quaternion.Euler(0, 180f + Mathf.Sin(Time.time * 1.5f + i) * 25f, 0);
        }

        if (seenDeliveries < 0) seenDeliveries = S.mafiaDeliveries;
        // While a courier is walking or a friend is being visited, seenDeliveries is not advanced,
        // so the courier comes later. Several deliveries at once still give a single courier.
        if (S.mafiaDeliveries > seenDeliveries && courierT < 0f && game.VisitingFriend == null)
        {
            seenDeliveries = S.mafiaDeliveries;
            courier = Rallefen("Mafia courier", transform, 204);
            // kit is true only for a CatArt figure, and it picks the gift offset: in front of the
            // kit model, or at -0.9 local on the half-scale capsule.
            bool kit = animators.ContainsKey(courier);
            box = game.View.SpawnKitProp("Prop_MafiaGift", courier.transform,
                kit ? new Vector3(0, 0.12f, 0.42f) : new Vector3(0, 0.2f, -0.9f));
            giftModel = box != null;
            // When SpawnKitProp returns null, a plain gold box stands in, and it never opens.
            if (!giftModel)
                box = Palette.Box("Gift box", courier.transform,
                    kit ? new Vector3(0, 0.1f, 0.45f) : new Vector3(0, 0.2f, -0.9f),
                    kit ? new Vector3(0.45f, 0.35f, 0.45f) : new Vector3(0.9f, 0.7f, 0.9f),
                    Palette.Hex("#e8b923"), false);
            giftOpenAt = -1f;
            courierT = 0f;
        }
        if (courierT >= 0f)
        {
            courierT += Time.deltaTime / 6f;
            // The endpoints are recomputed every frame, so the path follows the lobby or mailbox
            // if they move.
            Vector3 from = Lobby(-0.5f, 3f), to = Lobby(4f, 3f);
            if (Outdoors) { Vector3 mb = game.View.EnvMailbox.position; from = Ground(mb.x - 1.8f, mb.z + 4f); to = Ground(mb.x, mb.z - 0.8f); }
            // A triangle from 0 to 1 and back to 0: courierT 0.25 gives p 0.5, 0.5 gives 1 (the
            // door), and 0.75 gives 0.5 again.
            float p = courierT < 0.5f ? courierT / 0.5f : 1f - (courierT - 0.5f) / 0.5f;
            Vector3 pos = Vector3.Lerp(from, to, Mathf.SmoothStep(0, 1, p));
            if (Outdoors) pos = Ground(pos.x, pos.z);
            // Adds a bob of |sin(40·courierT)|·0.08, at most 0.08 up.
            courier.transform.position = pos + Vector3.up * Mathf.Abs(Mathf.Sin(courierT * 40f)) * 0.08f;
            Vector3 face = courierT < 0.5f ? to - from : from - to;
            face.y = 0;
            courier.transform.rotation = face.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(face) : courier.transform.rotation;
            // The courier stands still while courierT is within 0.03 of 0.5, about 0.36 seconds at
            // the door.
            Walk(courier, Mathf.Abs(courierT - 0.5f) > 0.03f);

            // At the door the gift drops and it walks off.
            if (courierT >= 0.5f && box != null && box.transform.parent == courier.transform)
            {
                box.transform.SetParent(transform, true);
                if (giftModel)
                {
                    // The kit gift lands 0.5 below the door point, undoing the lift, and opens 1.2
                    // seconds later.
                    box.transform.position = to + Vector3.down * 0.5f;
                    box.transform.localScale = Vector3.one;
                    box.transform.rotation = Quaternion.Euler(0, 180f, 0);
                    giftOpenAt = Time.time + 1.2f;
                }
                else
                {
                    box.transform.position = to + Vector3.down * 0.3f;
                    box.transform.localScale = new Vector3(0.45f, 0.35f, 0.45f);
                }
            }
            if (courierT >= 1f)
            {
                animators.Remove(courier);
                Destroy(courier);
                // After the courier leaves, the kit gift lingers 6 seconds and the plain box 2.
                if (box != null) Destroy(box, giftModel ? 6f : 2f);
                courierT = -1f;
            }
        }
    }
}
