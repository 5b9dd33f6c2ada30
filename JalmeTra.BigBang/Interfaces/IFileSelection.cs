/*
 * Empty contract implemented by the Android FileSelection class.
 */
namespace JalmeTra.BigBang.Interfaces
{
    public interface IFileSelection
    {
    }
}
