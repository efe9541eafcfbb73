/*
 * Result wrapper whose value list holds the repetition entries of one response.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
    public class LogicAppRepetitionsApiResult
    {
        public List<LogicAppRepetitionApiResult> value { get; set; }
    }
}
