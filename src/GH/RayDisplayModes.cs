/*
 * Choices for how rays are coloured and how each ray is drawn.
 */
namespace Orca.GH
{
    internal enum RayColorMode { Power, Order, Mono }

    internal enum RayDrawStyle { Point, Tail }
}
