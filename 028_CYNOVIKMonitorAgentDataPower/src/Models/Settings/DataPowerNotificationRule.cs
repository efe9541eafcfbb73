/*
 * Defines a notification rule model with display and validation attributes, plus the evaluation
 * and operator enums. The count and select queries that filter notifications turn the rule's Type,
 * EventCode, Domain and Text into optional filter parameters. The rule's other fields are not sent
 * by those queries.
 */
using VALRITO.Models.Generic.Models;
using CYNOVIK.MonitorAgent.DataPower.Models.Data;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// EvaluationType has a ComesFirst member that FreeEvaluationType lacks; the values that both
    /// share line up at 0, 1 and 2.
    /// </summary>
    public enum EvaluationType
    {
        None,
        Fixed,
        Percent,
        ComesFirst
    }

    public enum FreeEvaluationType
    {
        None,
        Fixed,
        Percent
    }

    /// <summary>
    /// The values are implicit: EQ is 0 and NE is 1.
    /// </summary>
    public enum Operators
    {
        EQ, //=
        NE, //<>
    };

    public partial class DataPowerNotificationRule : ITableScript
    {
        [Display(AutoGenerateFilter = false)]
        public System.Guid DataPowerId { get; set; }

        [Display(Name = "Failure Notification Name", AutoGenerateFilter = true)]
        [Required, StringLength(100)]
        public string DataPowerName { get; set; }

        /// <summary>
        /// Whitespace in EventCode makes the data access layer drop it as a filter, even though the
        /// field passes validation.
        /// </summary>
        [Display(Name = "Event Code", AutoGenerateFilter = false)]
        [StringLength(16)]
        public string EventCode { get; set; }

        [Display(Name = "Type", AutoGenerateFilter = false)]
        [EnumDataType(typeof(DpNotificationType))]
        public DpNotificationType? Type { get; set; }

        [Display(Name = "Matching On", AutoGenerateFilter = false)]
        [EnumDataType(typeof(DpStatusObjectStatusClass))]
        public DpStatusObjectStatusClass? ObjectStatusClass { get; set; }

        [Display(Name = "Domain", AutoGenerateFilter = false)]
        [StringLength(64)]
        public string Domain { get; set; }

        /// <summary>
        /// Text has no StringLength limit, unlike EventCode at 16 and Domain at 64.
        /// </summary>
        [Display(AutoGenerateFilter = false)]
        public string Text { get; set; }


        [Display(Name = "OP State", AutoGenerateFilter = false)]
        [EnumDataType(typeof(DpStatusObjectStatusOpState))]
        public DpStatusObjectStatusOpState? OpState { get; set; }

        [Display(Name = "Config State", AutoGenerateFilter = false)]
        [EnumDataType(typeof(DpObjectStatusConfigState))]
        public DpObjectStatusConfigState? ConfigState { get; set; }

        /// <summary>
        /// This field is not nullable, so an unset rule evaluates as FreeEvaluationType.None.
        /// </summary>
        [Display(Name= "Evaluation", AutoGenerateFilter = false)]
        [EnumDataType(typeof(FreeEvaluationType))]
        public FreeEvaluationType EvaluationByPeriod { get; set; }

        [Display(Name = "Frequency Period (min)", AutoGenerateFilter = false)]
        public int? FrequencyPeriod { get; set; }

        [Display(Name = "Counter Times Error", AutoGenerateFilter = false)]
        public int? CounterTimesError { get; set; }
    }
}
