/*
 * Models a monitored resource: its raw status and error code, optional expected-status overrides,
 * auto-healing steps, owning agent, category, application and linked articles. ExpectedStatusCode
 * maps StatusCode through the override named after that status. UsingExpectedState tells whether
 * any override is set, and UsingAutoHealing tells whether any healing step is set.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    [Serializable]
    public class Resource : MonitorItem, IResource
    {
        #region Public Properties

        public int? ResourceId { get; set; }

        /// <summary>
        /// ExpectedStatusCode reads only StatusCode, never ErrorCode or Status.
        /// </summary>
        public int ErrorCode { get; set; }

        public int Status { get; set; }

        public MonitorStatusCode StatusCode { get; set; }

        public string LogText { get; set; }

        /// <summary>
        /// Each expected code replaces the status it is named after; unset means that status is
        /// shown as it is.
        /// </summary>
        public MonitorStatusCode? ExpectedOkStatusCode { get; set; }

        public MonitorStatusCode? ExpectedWarningStatusCode { get; set; }

        public MonitorStatusCode? ExpectedErrorStatusCode { get; set; }

        public MonitorStatusCode? ExpectedUnavailableStatusCode { get; set; }

        /// <summary>
        /// The status after the expectations: for example an ERROR resource with
        /// ExpectedErrorStatusCode OK gives OK. A status without an expectation is kept.
        /// </summary>
        public MonitorStatusCode ExpectedStatusCode
        {
            get
            {
                MonitorStatusCode? expected = null;
                // Only the four listed codes have an override; any other StatusCode value falls
                // through with expected still null.
                switch (StatusCode)
                {
                    case MonitorStatusCode.OK:
                        expected = ExpectedOkStatusCode;
                        break;
                    case MonitorStatusCode.WARNING:
                        expected = ExpectedWarningStatusCode;
                        break;
                    case MonitorStatusCode.ERROR:
                        expected = ExpectedErrorStatusCode;
                        break;
                    case MonitorStatusCode.UNAVAILABLE:
                        expected = ExpectedUnavailableStatusCode;
                        break;
                }

                // For example, StatusCode WARNING with ExpectedWarningStatusCode null returns
                // WARNING unchanged, even when another expectation such as ExpectedErrorStatusCode
                // is set.
                return expected ?? StatusCode;
            }
        }

        public bool UsingExpectedState
        {
            get
            {
                // True if any of the four expectations is set, including one that maps a status to
                // itself, such as ExpectedOkStatusCode set to OK.
                return ExpectedOkStatusCode.HasValue || ExpectedWarningStatusCode.HasValue || ExpectedErrorStatusCode.HasValue || ExpectedUnavailableStatusCode.HasValue;
            }
        }

        public List<AutoHealing> AutoHealings { get; set; }

        public bool UsingAutoHealing
        {
            get
            {
                // A null list and an empty list both count as no auto-healing.
                return AutoHealings != null && AutoHealings.Count > 0;
            }
        }

        public MonitorAgent MonitorAgent { get; set; }

        public Category Category { get; set; }

        public Application Application { get; set; }

        /// <summary>
        /// This count is set separately from Articles, so this class does not keep it equal to
        /// Articles.Count.
        /// </summary>
        public int ArticleCount { get; set; }

        public List<Article> Articles { get; set; }

        /// <summary>
        /// In how many monitor views the resource is.
        /// </summary>
        public int MonitorViewsCount { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Resource;
        }

        #endregion
    }
}
