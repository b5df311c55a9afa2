/*
 * Declares an empty class with no members or serialized data.
 */
namespace velrofen.client
{
    public class Domain
    {
    }
}
