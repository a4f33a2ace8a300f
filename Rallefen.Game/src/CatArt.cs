/*
 * A ScriptableObject catalogue of serialized cat art: animator controllers, prefabs, text tables
 * and lists of numbered entries, body types, breed variants and face tables. Lookups by number,
 * clip or safe flag scan these lists in order and return the first match, or null when none
 * matches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Art catalogue for the cats: models, controllers, textures, face tables
    /// and breed variants.
    /// </summary>
    public sealed class CatArt : ScriptableObject
    {
        public RuntimeAnimatorController controller, feminaController;
        public RuntimeAnimatorController curtainController;
        public GameObject kitten, tools, anatomy, femina, curtain;
        public TextAsset scruffTable, anatomyPresets;

        public List<Entry> cats = new();
        public List<Entry> mafia = new();
        public List<FemaleBody> femaleBodies = new();
        public List<BreedVariant> breedVariants = new();
        public List<Face> faces = new();
        public List<Face> actRoots = new();
        public FemaleBody femaleCloseUp;

        /// <summary>
        /// Null when no mafia entry has this number; with duplicate numbers the first entry in the
        /// list wins.
        /// </summary>
        public GameObject Mafia(int number) =>
            mafia.Find(e => e.number == number)?.model;

        /// <summary>The face table for a clip.</summary>
        public TextAsset FaceOf(string clip) =>
            faces.Find(f => f.clip == clip)?.table;

        [System.Serializable] public sealed class Entry
        {
            public int number;
            public GameObject model;
            public Texture2D fur, eyes, body, glint;
            public Color furColor = Color.white;
        }

        [System.Serializable] public sealed class FemaleBody
        {
            public string name;
            public GameObject model;
            public RuntimeAnimatorController controller;
            public List<Entry> cards = new();

            /// <summary>
            /// Searches only this body's own cards, not the shared cats list; null when no card has
            /// the number.
            /// </summary>
            public Entry Card(int number) => cards.Find(e => e.number == number);
        }

        [System.Serializable] public sealed class BreedVariant
        {
            public string name;
            /// <summary>
            /// Variants splits the catalogue on this flag.
            /// </summary>
            public bool safe;
            public string female, male;
            public TextAsset roots;
            public GameObject fx;
            public RuntimeAnimatorController fxController;
        }

        [System.Serializable] public sealed class Face
        {
            public string clip;
            public TextAsset table;
        }

        /// <summary>
        /// Returns a new list on each call; variants with no roots table are left out even when
        /// their flag matches, so the result can be empty.
        /// </summary>
        public List<BreedVariant> Variants(bool safe) =>
            breedVariants.FindAll(v => v.safe == safe && v.roots != null);

        public GameObject Model(int number) => Find(number)?.model;
        /// <summary>
        /// Walks cats in order and returns the first entry with this number, so later duplicates
        /// are never reached; Model relies on this and yields null when nothing matches.
        /// </summary>
        public Entry Find(int number)
        {
            foreach (var catEntry in cats)
                if (catEntry.number == number) return catEntry;
            return null;
        }
    }
}
