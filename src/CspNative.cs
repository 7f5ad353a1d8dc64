/*
 * Declares an internal class with no members, holding no state.
 */
namespace GalviNia
{
    class CspNative
    {        
    }
}
