/*
 * Builds the form's selection lists from enums when an instance's fields are initialised. Each
 * list maps an enum member's numeric value to its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CYNOVIK.Libraries.Contracts.DataContracts;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    /// <summary>
    /// The lists the Web Services form (RemoteConfigJsonHelper) selects from: each enum's numeric
    /// value and name.
    /// </summary>
    public class WebServicesStaticValues : IValues
    {
        public Dictionary<int, string> HttpStatusCodes = EnumList(typeof(HttpStatusCode));
        public Dictionary<int, string> RetryStatusCodes = EnumList(typeof(ResourceStatusCode));
        public Dictionary<int, string> ExpressionTypes = EnumList(typeof(ExpressionType));
        public Dictionary<int, string> LogicalOperators = EnumList(typeof(LogicalOperator));

        private static Dictionary<int, string> EnumList(Type enumType)
        {
            var list = new Dictionary<int, string>();
            foreach (var value in Enum.GetValues(enumType))
            {
                // An enum with aliases, as HttpStatusCode has for 300, gives one entry per number,
                // named by whatever ToString returns; the (int) unboxing works only for enums
                // whose underlying type is int.
                list[(int)value] = value.ToString();
            }
            return list;
        }
    }
}
