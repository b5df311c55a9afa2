/*
 * Declares an empty class that carries no data when serialized.
 */
using Newtonsoft.Json;

namespace velrofen.client
{
    public class Host
    {
    }

}
