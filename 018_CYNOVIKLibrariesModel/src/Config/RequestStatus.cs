using System;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The state of a request reported through the v2 API. It is listed as a known type of Item.Data; no member of it is read here.
    /// </summary>
    [Serializable]
    public class RequestStatus
    {
    }
}
