/*
 * Empty contract implemented by the Android EmbeddedResource class.
 */
namespace JalmeTra.BigBang.Interfaces
{
    public interface IEmbeddedResource
    {
    }
}
