/*
 * Kinds of artifact; the explicit values keep numeric serialized forms fixed if the members are
 * reordered.
 */
using System;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    [Serializable]
    public enum TypeEnum
    {
        WindowsService = 0,
        WebApplication = 1,
        Database = 2
    }
}
