namespace Rallefen.Game;

using Rallefen.Core;
using UnityEngine;

/// The kitten's first minute on screen.
///
/// It spawns out of thin air and grows to full size while the parent stands
/// over it looking proud (Cat_Give_Birth, Kitten_Born). Play takes over from
/// the hatcher's wait pose.
public sealed class KittenBirth : MonoBehaviour
{
    // When the parent stops belly-holding and lets the kitten pop.
    private const float Pop = 2f;

    /// <summary>
    /// Negative means the kitten has not been shown yet; Update waits on it before scaling.
    /// </summary>
    private float shownAt = -1f;
    private float clipLength = 2f;
    private CatLook look;
    private GameBootstrap game;
    private string kittenId, motherId;
    private float t, popAt;

    /// <summary>
    /// Does nothing for a kitten with no room. The helper object it creates destroys itself in
    /// Finish, or in Show when the kitten has no look.
    /// </summary>
    public static void Play(GameBootstrap g, CatInstance kitten)
    {
        if (kitten.moduleId == null) return;
        // Take over from the hatcher's wait pose.
        g.Crowd.Await(kitten.id);

        KittenBirth b = new GameObject("Kitten birth").AddComponent<KittenBirth>();
        b.game = g; b.kittenId = kitten.id; b.motherId = kitten.mother;

        // The parent looks at what she just did, when she is in the same room
        // and her controller has a birth state; otherwise the kitten just
        // appears on its own.
        CatLook mother = kitten.mother != null ? g.Crowd.Look(kitten.mother) : null;
        // All three must hold; otherwise popAt stays 0 and the kitten appears on the next frame
        // with no parent animation.
        if (mother?.Animator != null
            && mother.Animator.HasState(0, Animator.StringToHash("Give_Birth"))
            && g.Crowd.RoomOf(kitten.mother) == kitten.moduleId)
        {
            g.Crowd.Stare(kitten.mother, 3.8f);
            mother.Animator.Play("Give_Birth", 0, 0);
            mother.HoldBelly(2.5f);
            // The stock birth face: surprise, then actually holding the belly.
            mother.PlayFace(g.Crowd.Art?.FaceOf("Cat_Give_Birth"));
            b.popAt = Pop;
        }
    }

    private void Update()
    {
        t += Time.deltaTime;
        if (shownAt < 0f)
        {
            // Waits for popAt, then up to another half second for the kitten's look to exist, then
            // shows it anyway.
            if (t < popAt || (game.Crowd.Look(kittenId) == null && t < popAt + 0.5f)) return;
            Show();
            return;
        }
        float e = t - shownAt;
        if (look != null)
        {
            // Read the clip's own length now that Kitten_Born is actually
            // playing in this instance, instead of trusting controller-wide
            // guesses. Growing out overshoots a little before settling at 1.
            if (e < 0.1f && look.Animator != null)
            {
                AnimatorStateInfo info = look.Animator.GetCurrentAnimatorStateInfo(0);
                // Keeps the 2-second default unless the state is really Kitten_Born with a length
                // over 0.1 s.
                if (info.IsName("Kitten_Born") && info.length > 0.1f) clipLength = info.length;
            }
            float p = Mathf.Clamp01(e / 0.5f);
            // Grows over 0.5 s. At p = 0.5 this is sin(45°) * 1.25 ≈ 0.88, and the curve peaks a
            // little above 1 before ending at 1.
            float s = p < 1f ? Mathf.Sin(p * Mathf.PI * 0.5f) * (1f + 0.25f * Mathf.Sin(p * Mathf.PI)) : 1f;
            // The 0.01 floor keeps the model from being scaled to zero.
            look.SetScale(Vector3.one * Mathf.Max(0.01f, s));
        }
        if (e >= clipLength) Finish();
    }

    private void Show()
    {
        shownAt = t;

        CatInstance kitten = game.State.cats.Find(c => c.id == kittenId);
        Vector3 spot = game.Crowd.Position(kittenId);
        // If the mother is still present, the kitten pops out from under her.
        if (kitten != null && motherId != null && game.Crowd.RoomOf(motherId) == kitten.moduleId)
        {
            // With a birth pose the kitten lands 0.35 in front of the mother; without one, 0.45.
            spot = game.Crowd.Position(motherId)
                + game.Crowd.Facing(motherId) * (popAt > 0f ? 0.35f : 0.45f);
        }
        // The belly goes back to normal as the kitten appears.
        if (popAt > 0f) game.Crowd.Look(motherId)?.DropBelly();

        // Revealed for half a second past the clip so it is still visible when Finish runs.
        game.Crowd.Reveal(kittenId, spot, clipLength + 0.5f);
        // The puff goes up where the kitten comes from, not down at the floor.
        BreedingScene.Puff(spot + Vector3.up * 0.1f, 0.7f, 1f);
        game.Audio.Play(kittenId, "kitten", 0.9f, 0.06f);
        if (motherId != null)
        {
            game.Bubbles.SayPool(motherId, "birth", Bubbles.Kind.Auto, 0.4f);
            game.Bubbles.SayPool(motherId, "proud_parent", Bubbles.Kind.Auto, 3.6f);
        }

        look = game.Crowd.Look(kittenId);
        if (look == null) { Destroy(gameObject); return; }
        // Marks the look as driven from here for scale and animation until Finish clears the flag.
        look.external = true;
        look.SetScale(Vector3.one * 0.01f);
        look.Animator?.Play("Kitten_Born", 0, 0);
    }

    private void Finish()
    {
        if (look != null)
        {
            look.SetScale(Vector3.one);
            look.external = false;
            look.Animator?.Play("Idle", 0, 0);
        }
        Destroy(gameObject);
    }
}
