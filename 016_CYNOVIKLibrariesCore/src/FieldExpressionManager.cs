/*
 * Turns the stored filters of a MessageView into FieldExpression objects by joining each filter
 * with the math operators, logic operators and search fields loaded through their managers. The
 * public methods choose restriction or search filters. A view flagged as a system property gets an
 * empty list for restrictions and, for search, one default expression per non-deleted search
 * field. Each expression's value and operators are then copied onto its SearchFieldConfiguration,
 * so the field and the expression carry the same state.
 */
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;


namespace CYNOVIK.Libraries.Core
{
	/// <summary>
	/// Manages searching, filtering and restricting
	/// </summary>
	public class FieldExpressionManager
	{


		#region Constructor

		public FieldExpressionManager(string connectionString, string domainUser)
		{
			this.connectionString = connectionString;
			this.domainUser = domainUser;

			// All four managers share this connection string and domain user and are kept for the
			// lifetime of this instance.
			this.mathematicalOperatorsManager = new MathematicalOperatorsManager(connectionString, domainUser);
			this.logicalOperatorsManager = new LogicalOperatorsManager(connectionString, domainUser);
			this.searchFieldsManager = new SearchFieldManager(connectionString, domainUser);
			this.filterManager = new FilterManager(connectionString, domainUser);
		}

		#endregion


		#region Properties

		private readonly string connectionString;
		private readonly string domainUser;
		private MathematicalOperatorsManager mathematicalOperatorsManager;
		private LogicalOperatorsManager logicalOperatorsManager;
		private SearchFieldManager searchFieldsManager;
		private FilterManager filterManager;

		#endregion


		#region Acessors

		/// <summary>
		/// Gets the restriction expressions.
		/// </summary>
		/// <param name="logView">The log view.</param>
		/// <returns>List of restriction FieldExpression objects</returns>
		public List<FieldExpression> GetRestrictionExpressions(MessageView logView)
		{
			// Dirty bit we check for system property (tools > administration of configuration tables)
			if (logView.IsSystemProperty)
				return new List<FieldExpression>();

			return this.GetFieldExpressions(logView, RestrictionType.Restriction);
		}

		/// <summary>
		/// Gets the search field expression.
		/// </summary>
		/// <param name="logView">The log view.</param>
		/// <returns>List of search filters</returns>
		public List<FieldExpression> GetSearchFieldExpressions(MessageView logView)
		{
			// Dirty bit we check for system property (tools > administration of configuration tables)
			if (logView.IsSystemProperty)
				return this.GetSearchFieldExpressionsAdminView(logView);

			return this.GetFieldExpressions(logView, RestrictionType.Search);
		}

		private List<FieldExpression> GetFieldExpressions(MessageView logView, RestrictionType restrictionType)
		{
			// These lists serve as lookup tables for the id matching in ToFieldExpression.
			IList<MathematicalOperator> mathOperators = mathematicalOperatorsManager.GetAll();
			IList<LogicalOperator> logicOperators = logicalOperatorsManager.GetAll();
			IList<SearchField> searchFields = searchFieldsManager.GetAll();

			// A null result means the view has no filter groups, and the method then returns an
			// empty list.
			IList<FilterGroup> filterGroups = filterManager.GetAll(logView);

			List<FieldExpression> fieldExpressions = new List<FieldExpression>();

			if (filterGroups != null)
			{
				// Get the filters for the correct restriction (search, view etc.)
				FilterGroup filterGroup = filterGroups.Where(fg => fg.RestrictionType == restrictionType).FirstOrDefault();

				// Convert the filters to a FilterExpression
				if (filterGroup != null)
				{
					// The Select over searchFields is passed in unevaluated and is run again for
					// each filter, so every expression gets its own SearchFieldConfiguration
					// instance rather than sharing one.
					fieldExpressions.AddRange
					(
						filterGroup.Filters.Select(filter =>
							this.ToFieldExpression(filter, logicOperators, mathOperators,
							                       searchFields.Select(
							                       	s => new SearchFieldConfiguration(s, restrictionType)))).ToList()
					);
				}
			}
            
			//Excluding Category fields those marked as deleted
			fieldExpressions = fieldExpressions.Where(s => s.SearchField.IsDeleted != true).ToList();
			
			// Copy the expression values and operators onto the search fields
			fieldExpressions = fieldExpressions.Select(re =>
			{
				// This changes the configuration object held by the expression itself. Both
				// operators are always set here, because ToFieldExpression fills them with Single.
				re.SearchField.SearchValue = re.Value;
				re.SearchField.OperatorId = re.MathOperator.MathematicalOperatorId;
				re.SearchField.Operator = re.MathOperator.DisplayName;
				re.SearchField.GroupOperatorId = re.LogicOperator.LogicalOperatorId;
				re.SearchField.GroupOperator = re.LogicOperator.DisplayName;
				return re;
			}).ToList();

			// This is empty when there is no matching group or when every matched field is
			// deleted.
			return fieldExpressions;
		}


		private List<FieldExpression> GetSearchFieldExpressionsAdminView(MessageView logView)
		{
			IList<MathematicalOperator> mathOperators = mathematicalOperatorsManager.GetAll();
			IList<LogicalOperator> logicOperators = logicalOperatorsManager.GetAll();

			// Each non-deleted search field becomes an expression with no value and default
			// operators.
			return
				searchFieldsManager.GetAll().Select(s => new SearchFieldConfiguration(s, RestrictionType.Search)).Where(s => s.IsDeleted == false).ToList()
				.Select(sf =>
					{
						sf.SearchValue = null;
						// The default math operator is the one with the lowest DisplayOrder among
						// those for the field's data type. For example, operators ordered 3 and 1
						// for the same type give the one with order 1. First throws if no operator
						// exists for that type.
						sf.OperatorId =
							mathOperators.Where(
								mo => mo.SearchFieldDataTypeId == sf.SearchField.SearchFieldDataType.SearchFieldDataTypeId)
								.OrderBy(mo => mo.DisplayOrder)
								.First()
								.MathematicalOperatorId;
						sf.Operator =
							mathOperators.Where(
								mo => mo.SearchFieldDataTypeId == sf.SearchField.SearchFieldDataType.SearchFieldDataTypeId)
								.OrderBy(mo => mo.DisplayOrder)
								.First()
								.DisplayName;
						// The default group operator is the lowest-DisplayOrder logic operator
						// overall, whatever the field's type.
						sf.GroupOperatorId = logicOperators.OrderBy(lo => lo.DisplayOrder).First().LogicalOperatorId;
						sf.GroupOperator = logicOperators.OrderBy(lo => lo.DisplayOrder).First().DisplayName;
						return sf;
					}
				)
				.Select(sf => new FieldExpression
				              	{
				              		SearchField = sf,
				              		LogicOperator = logicOperators.Single(lo => lo.LogicalOperatorId == sf.GroupOperatorId),
				              		MathOperator = mathOperators.Single(lo => lo.MathematicalOperatorId == sf.OperatorId),
				              		Value = sf.SearchValue
				              	})
				.ToList();
		}


		/// <summary>
		/// Single throws when a filter's operator or search field id matches no entry or more than
		/// one.
		/// </summary>
		private FieldExpression ToFieldExpression(Filter filter, IEnumerable<LogicalOperator> logicalOperators, IEnumerable<MathematicalOperator> mathOperators, IEnumerable<SearchFieldConfiguration> searchFields)
		{
			return new FieldExpression
			       	{
			       		FilterId = filter.FilterId,
			       		LogicOperator = logicalOperators.Single(o => o.LogicalOperatorId == filter.LogicalOperatorId),
			       		MathOperator = mathOperators.Single(o => o.MathematicalOperatorId == filter.MathematicalOperatorId),
			       		Value = filter.Value,
			       		SearchField = searchFields.Single(s => s.SearchField.SearchFieldId == filter.SearchFieldId)
			       	};
		}

		#endregion

	}
}
