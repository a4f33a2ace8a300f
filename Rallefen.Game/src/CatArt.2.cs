/*
 * Keeps the cat art references in one asset and finds entries by number or name using linear
 * scans. Find and Model search only cats, Mafia searches only mafia, and FemaleBody.Card searches
 * that body's own cards. Each returns the first match, or null when nothing matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// The cats' art: models, textures per cat (fur, eyes, body, glint)
    /// and the per-cat fur tint, plus the shared controllers and extras.
    /// </summary>
    public sealed class CatArt : ScriptableObject
    {
        [Serializable]
        public sealed class Entry
        {
            public int number;
            public GameObject model;
            public Texture2D fur, eyes, body, glint;
            public Color furColor = Color.white;
        }

        public RuntimeAnimatorController controller;
        public GameObject kitten;
        public GameObject tools;
        public GameObject anatomy;
        public List<Entry> cats = new();
        public List<Entry> mafia = new();
        public List<FemaleBody> femaleBodies = new();
        public GameObject femina;
        public RuntimeAnimatorController feminaController;
        public FemaleBody femaleCloseUp;
        public List<BreedVariant> breedVariants = new();
        public TextAsset scruffTable;
        public TextAsset anatomyPresets;

        /// <summary>
        /// Returns the first face whose clip equals the name, or null when none matches.
        /// </summary>
        public TextAsset FaceOf(string clip) => faces.Find(f => f.clip == clip)?.table;

        [Serializable]
        public sealed class Face
        {
            public string clip;
            public TextAsset table;
        }
        public List<Face> faces = new();
        public List<Face> actRoots = new();
        public GameObject curtain;
        /// <summary>
        /// Keeps only variants with the requested safe flag that also have roots, so callers never
        /// get one without a root table.
        /// </summary>
        public List<BreedVariant> Variants(bool safe) =>
            breedVariants.FindAll(v => v.safe == safe && v.roots != null);
        [Serializable]
        public sealed class BreedVariant
        {
            public string name;
            public bool safe;
            public string female, male;
            public TextAsset roots;
            public GameObject fx;
            public RuntimeAnimatorController fxController;
        }
        public RuntimeAnimatorController curtainController;

        /// <summary>One cat's entry by its number, or null.</summary>
        public Entry Find(int number)
        {
            // Searches cats only; if two entries share a number, the earliest one wins.
            foreach (Entry entry in cats)
                if (entry.number == number) return entry;
            return null;
        }

        public GameObject Model(int number) => Find(number)?.model;

        [Serializable]
        public sealed class FemaleBody
        {
            public string name;
            public GameObject model;
            public RuntimeAnimatorController controller;
            public List<Entry> cards = new();
            /// <summary>
            /// Numbers here belong to this body alone; the cats list is not consulted.
            /// </summary>
            public Entry Card(int number) => cards.Find(e => e.number == number);
        }

        /// <summary>
        /// Null when no mafia entry has the number or its model is unset.
        /// </summary>
        public GameObject Mafia(int number) => mafia.Find(e => e.number == number)?.model;
    }
}
