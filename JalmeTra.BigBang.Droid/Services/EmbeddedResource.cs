/*
 * Android class for the IEmbeddedResource contract, which declares no members to implement.
 */
using JalmeTra.BigBang.Interfaces;

namespace JalmeTra.BigBang.Droid.Services
{
    public class EmbeddedResource : IEmbeddedResource
    {
    }
}
