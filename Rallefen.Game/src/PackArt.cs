using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// El arte de los sobres (PlanMaterializacion.md §6.8): los modelos y los prefabs con los
    /// materiales que usa el juego. Un ScriptableObject porque el juego no tiene AssetBundles y los materiales,
    /// la foto y la animación del sobre no se pueden guardar dentro de un modelo GLB.
    /// </summary>
    [CreateAssetMenu(fileName = "PackArt", menuName = "Rallefen/Pack Art")]
    public sealed class PackArt : ScriptableObject
    {
        public GameObject pack;
        public RuntimeAnimatorController packController;
        public GameObject card;
        /// <summary>El foil del sobre y su interior.</summary>
        public Material packFoil;
        public Material packInside;
        public Material cardFrame;
        public Material cardArt;
        public Material cardPlate;
        public Material cardText;
        public Material cardBadge;
        public Material cardEdge;
        public Material cardBack;
        /// <summary>Fondo del arte de la carta.</summary>
        public Texture2D artBackground;
        /// <summary>Fondo del arte a página completa.</summary>
        public Texture2D artBackgroundFull;
        public Shader cardFoil;
        /// <summary>Capas del foil por variante del sobre base (slots 0-3).</summary>
        public Texture2D[] foilMs = new Texture2D[4];
        public Texture2D[] foilHolo = new Texture2D[4];
        public Texture2D[] foilNormal = new Texture2D[4];
        /// <summary>Transformada UV de la máscara: mask_st =
        /// (1.01711, 1.01721, -0.008557, -0.008607). Si se re-muestrea de nuevo, sustituir también este valor.</summary>
        public Vector4 foilMaskST = new Vector4(1.01711f, 1.01721f, -0.008557f, -0.008607f);
    }
}
