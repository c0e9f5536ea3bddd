/*
 * Layer material kinds as a plain enum whose values follow declaration order.
 */
namespace Orca.GH.UI
{
    internal enum MaterialLayerKind
    {
        Concrete,
        Plaster,
        Cloth,
        WoodBoard,
        WoodFloor,
        Gypsum,
        Glass,
        GlassSash,
        VinylTile,
        CarpetNeedle,
        CarpetPile,
        Curtain,
        GlassWool,
        RockWool,
        SprayedRockWool,
        WoodWoolCement,
        PerforatedBoard,
        Air,
        Opening,
        /// <summary>
        /// Twenty members run from 0 (Concrete) to 19 (Custom), so inserting a member shifts every
        /// later value.
        /// </summary>
        Custom
    }
}
