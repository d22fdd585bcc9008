/*
 * Declares an empty abstract base class with no members or behavior.
 */
namespace VeldaNix.PCSC.Bridge.Driver
{
    public abstract class Link
    {
    }
}
