/*
 * Declares how functions are listed, looked up by name as untyped objects, and enabled or
 * disabled.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    public interface IFunctionsManager
    {
        List<object> GetAll();

        object GetByName(string functionName);

        bool Enable(string functionName);

        bool Disable(string functionName);
    }
}
