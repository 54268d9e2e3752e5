/*
 * Delegate type for a hash routine over uint arrays, with explicit bit lengths.
 */
namespace SoftActivate.Licensing
{
    internal delegate uint HashCallback(uint[] data, uint dataBits, uint[] hashedData, uint hashBits);
}
