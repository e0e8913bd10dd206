/*
 * Tells whether a generic import item is a video or images.
 */
namespace Cine.Core.Generic;

public enum GenericKind
{
    Video = 0,
    Image = 1,
}
