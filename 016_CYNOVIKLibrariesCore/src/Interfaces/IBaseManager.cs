namespace CYNOVIK.Libraries.Core.Interfaces
{
    /// <summary>
    /// What every manager is: BaseManager implements it.
    /// </summary>
    public interface IBaseManager
    {
    }
}
