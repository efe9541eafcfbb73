/*
 * Declares an empty helper class with no members, state or behavior.
 */
using CYNOVIK.MonitorAgent.DynamicsCRM.Entities;
using CYNOVIK.MonitorAgent.DynamicsCRM.Interfaces;
using IM.Services.ServiceApi.Models;
using CYNOVIK.Libraries.MonitorAgents;
using LazyCache;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    /// <summary>
    /// With no access modifier, the class is internal to this assembly.
    /// </summary>
    class SourceHelper
    {
    }
}
