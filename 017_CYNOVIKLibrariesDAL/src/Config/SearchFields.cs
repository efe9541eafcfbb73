/*
 * Reads and writes search field configuration through stored procedures using Dapper, on top of
 * the DataAccess base class. The select methods build parameter sets and mostly go through the
 * shared Query method, which rebuilds each search field from flattened joined rows, along with its
 * expressions, data type, mathematical operators and message types. Insert and Update write the
 * field row inside a transaction scope, then reconcile the child expressions and links against
 * what was stored before. After the scope closes, they read the field back by id. When the caller
 * passes no correlation id, one is generated, and that same id is passed to every write in the
 * operation.
 */
using Dapper;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using CYNOVIK.Libraries.DAL.Base;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.DAL.Config
{
	/// <summary>
	/// To give support for Search Field insert/Update/Delete SearchFieldExpression.
	/// </summary>
	public class SearchFields : DataAccess
	{
		public SearchFields(string connectionString, string currentUser)
			: base(connectionString, currentUser)
		{
		}
		#region Select

		public IList<SearchField> SelectForMessageType(MessageType messageType)
		{
			// MessageTypeId is nullable, so reading Value throws InvalidOperationException when
			// the message type has no id yet.
			return SelectForMessageType(messageType.MessageTypeId.Value);
		}

		public IList<SearchField> SelectForMessageType(int messageTypeId)
		{
			var p = new DynamicParameters();
			p.Add("@messageTypeId", messageTypeId);
			// No @includeDeleted parameter is sent here, so the procedure's own handling of its
			// absence decides whether deleted fields come back.
			return Query(p, "cnfg_SearchFields_SelectForMessageType").ToList();
		}

		public IList<SearchField> SelectForMessageType(int messageTypeId, bool includeDeleted)
		{
			var p = new DynamicParameters();
			p.Add("@messageTypeId", messageTypeId);
			p.Add("@includeDeleted", includeDeleted);
			return Query(p, "cnfg_SearchFields_SelectForMessageType").ToList();
		}
	
		public IList<SearchField> SelectAll(bool includeDeleted)
		{
			var p = new DynamicParameters();
			p.Add("@includeDeleted", includeDeleted);

			return Query(p, "cnfg_SearchFields_SelectAll").ToList();
		}

		public List<SearchField> SelectAllByMessageViewId(int logViewId)
		{
			var p = new DynamicParameters();
			p.Add("@messageViewId", logViewId);

			return Query(p, "cnfg_SearchFields_SelectAllByMessageViewId").ToList();
		}

		public List<SearchField> SelectAllArtifactRenamingByMessageViewId(int logViewId)
		{
			var p = new DynamicParameters();
			p.Add("@messageViewId", logViewId);

			// This one skips the shared Query method and maps columns straight onto SearchField.
			// As a result, no expressions, operators or data type are attached to the returned
			// fields.
			using (var connection = GetSqlConnection())
			{
				return connection.Query<SearchField>
				("cnfg_SearchFieldsInMessageViews_SelectAllByMessageViewId", p, commandType: CommandType.StoredProcedure).ToList();
			}
		}

		public List<SearchField> SelectAll(
			bool includeDeleted,
			int numberOfItems,
			int page,
			string filter = "",
			int? searchFieldDataTypeId = null,
			string orderBy = ""
		)
		{

			var p = new DynamicParameters();
			p.Add("@includeDeleted", includeDeleted);
			p.Add("@numberOfItems", numberOfItems);
			p.Add("@page", page);
			// Optional filters are added only when they hold a value, so the procedure sees them
			// as absent otherwise. The filter check uses IsNullOrEmpty, which still sends a
			// whitespace-only filter, whereas orderBy uses IsNullOrWhiteSpace and drops one.
			if (!string.IsNullOrEmpty(filter))
			{
				p.Add("@filter", filter);
			}
			if (searchFieldDataTypeId != null)
			{
				p.Add("@searchFieldDataTypeId", searchFieldDataTypeId.Value);
			}
			if (!string.IsNullOrWhiteSpace(orderBy))
			{
				p.Add("@orderBy", orderBy);
			}

			return Query(p, "cnfg_SearchFields_SelectAll").ToList();
		}

		public int CountAll(
			bool includeDeleted,
			string filter = "",
			int? searchFieldDataTypeId = null
		)
		{

			// Takes the same filter arguments as the paged SelectAll but has no paging or
			// ordering, so it counts every matching row rather than one page.
			var p = new DynamicParameters();
			p.Add("@includeDeleted", includeDeleted);
			if (!string.IsNullOrEmpty(filter))
			{
				p.Add("@filter", filter);
			}
			if (searchFieldDataTypeId != null)
			{
				p.Add("@searchFieldDataTypeId", searchFieldDataTypeId.Value);
			}

			return Count(p, "cnfg_SearchFields_CountAll");
		}

		#endregion Select

		#region Delete

		public virtual void Delete(SearchField searchField, Guid? correlationId)
		{
			if (!correlationId.HasValue)
			{
				// A sequential guid ties together all the audit rows written by this call.
				correlationId = SequentialGuid.NewSequentialGuid();
			}

			var p = new DynamicParameters();
			p.Add("@searchFieldId", searchField.SearchFieldId);
			p.Add("@domainUser", currentUser);
			p.Add("@correlationId", correlationId.Value);
			// A Required scope joins any ambient transaction already open. The delete commits only
			// if Complete runs here and every enclosing scope also completes.
			using (var scope = new TransactionScope(TransactionScopeOption.Required))
			{
				Execute(p, "cnfg_SearchFields_Delete");
				scope.Complete();
			}
		}

		#endregion Delete

		#region Insert

		public SearchField Insert(SearchField searchField, Guid? correlationId)
		{
			if (!correlationId.HasValue)
			{
				correlationId = SequentialGuid.NewSequentialGuid();
			}

			var p = new DynamicParameters();
			p.Add("@name", searchField.Name);
			p.Add("@description", searchField.Description);
			p.Add("@webSite", searchField.WebSite);
			p.Add("@searchFieldDataTypeId", searchField.SearchFieldDataType.SearchFieldDataTypeId);
			p.Add("@domainUser", currentUser);
			p.Add("@correlationId", correlationId.Value);

			SearchField newSearchField;

			using (var scope = new TransactionScope(TransactionScopeOption.Required))
			{
				// Single throws unless the procedure yields exactly one field. Because Query
				// groups rows by SearchFieldId, several joined rows for one new field still count
				// as one.
				newSearchField = Query(p, "cnfg_SearchFields_Insert").Single();
				
				//// Search Fields extension.
				newSearchField.SearchFieldExpressions = searchField.SearchFieldExpressions;
				InsertOrUpdateSearchFieldExpressionsInSearchField(
					newSearchField,
					null,
					correlationId.Value
				);

				//// Search Field Link extension
				newSearchField.SearchFieldLinks = searchField.SearchFieldLinks;
				InsertOrUpdateSearchFieldLinksInSearchField(
					newSearchField,
					null,
					correlationId.Value
				);

				scope.Complete();
			}

			// The field is read back after the scope is disposed, so the returned object includes
			// the children just written.
			return SelectById(newSearchField.SearchFieldId.Value);
		}

		#endregion Insert

		#region Update

		public SearchField Update(SearchField searchField, Guid? correlationId)
		{
			if (!correlationId.HasValue)
			{
				correlationId = SequentialGuid.NewSequentialGuid();
			}

			var p = new DynamicParameters();
			p.Add("@searchFieldId", searchField.SearchFieldId);
			p.Add("@name", searchField.Name);
			p.Add("@description", searchField.Description);
			p.Add("@webSite", searchField.WebSite);
			p.Add("@searchFieldDataTypeId", searchField.SearchFieldDataType.SearchFieldDataTypeId);
			p.Add("@isActive", searchField.IsActive);
			p.Add("@isDeleted", searchField.IsDeleted);
			p.Add("@domainUser", currentUser);
			p.Add("@correlationId", correlationId.Value);

			using (var scope = new TransactionScope(TransactionScopeOption.Required))
			{
				var searchFieldExpressions = new SearchFieldExpressions(connectionString, currentUser);
				var _searchFieldLinks = new SearchFieldLinks(connectionString, currentUser);

				// The stored children are read before the update, inside the same scope, to serve
				// as the baseline that the incoming lists are compared against.
				var oldSearchFieldExpressions = searchFieldExpressions.SelectForSearchField(searchField.SearchFieldId.Value);
				var oldSearchFieldLinks = _searchFieldLinks.SelectAllBySearchFieldId(searchField.SearchFieldId.Value);

				SearchField WorkingSearchField = Query(p, "cnfg_SearchFields_Update").Single();

				//// Search Fields extension.
				WorkingSearchField.SearchFieldExpressions = searchField.SearchFieldExpressions;
				// Deletions run before insert-or-update. Stored children missing from the incoming
				// list are removed first, and the rest are then inserted or updated.
				DeleteSearchFieldExpressionsInSearchField(
					WorkingSearchField,
					oldSearchFieldExpressions,
					correlationId.Value
				);
				InsertOrUpdateSearchFieldExpressionsInSearchField(
					WorkingSearchField,
					oldSearchFieldExpressions,
					correlationId.Value
				);

				//// Search Field Link extension
				WorkingSearchField.SearchFieldLinks = searchField.SearchFieldLinks;
				DeleteSearchFieldLinksInSearchField(
					WorkingSearchField,
					oldSearchFieldLinks,
					correlationId.Value
				);
				InsertOrUpdateSearchFieldLinksInSearchField(
					WorkingSearchField,
					oldSearchFieldLinks,
					correlationId.Value
				);


				scope.Complete();
			}

			return SelectById(searchField.SearchFieldId.Value);
		}

		private void DeleteSearchFieldExpressionsInSearchField(
			SearchField searchField, 
			List<SearchFieldExpression> oldSearchFieldExpressions, 
			Guid correlationId
		)
		{
			// Except keeps stored expressions that have no match under
			// SearchFieldExpressionComparer in the incoming list. For example, stored {1,2,3} and
			// incoming {2,4} delete 1 and 3. A null incoming list counts as empty, which deletes
			// every stored expression.
			var SearchFieldExpressionsToDelete = oldSearchFieldExpressions.Except(searchField.SearchFieldExpressions ?? Enumerable.Empty<SearchFieldExpression>(), new SearchFieldExpressionComparer()).ToList();

			var searchFieldExpressionAccess = new SearchFieldExpressions(connectionString, currentUser);
			foreach (SearchFieldExpression searchFieldExpression in SearchFieldExpressionsToDelete)
			{
				searchFieldExpressionAccess.Delete(searchFieldExpression, correlationId);
			}
		}

		private void InsertOrUpdateSearchFieldExpressionsInSearchField(
			SearchField searchField, 
			List<SearchFieldExpression> oldSearchFieldExpressions, 
			Guid correlationId
		)
		{
			// When the incoming list is null or empty there is nothing to insert or update.
			// Removals have already been handled by the delete step.
			if (searchField.SearchFieldExpressions == null || searchField.SearchFieldExpressions.Count == 0)
			{
				return;
			}

			if (oldSearchFieldExpressions == null)
			{
				oldSearchFieldExpressions = new List<SearchFieldExpression>();
			}

			var searchFieldExpressionAccess = new SearchFieldExpressions(connectionString, currentUser);
			var id_comparer = new SearchFieldExpressionComparer();

			foreach (SearchFieldExpression searchFieldExpression in searchField.SearchFieldExpressions)
			{
				// An expression with no comparer match among the stored ones is inserted under the
				// parent field id. A matching one is updated every time, whether or not its data
				// changed.
				if (!oldSearchFieldExpressions.Contains(searchFieldExpression, id_comparer))
				{
					searchFieldExpressionAccess.Insert(searchField.SearchFieldId.Value, searchFieldExpression, correlationId);
				}
				else
				{
					var oldSearchFieldExpression = oldSearchFieldExpressions.Single(df => id_comparer.Equals(df, searchFieldExpression));
					searchFieldExpressionAccess.Update(searchField.SearchFieldId.Value, searchFieldExpression, correlationId);
				}
			}
		}

		private void DeleteSearchFieldLinksInSearchField(
			SearchField searchField, 
			List<SearchFieldLink> oldSearchFieldLinks, 
			Guid correlationId
		)
		{
			// A null link list is replaced on the field object itself with an empty one. This
			// means every stored link gets deleted, and the caller's object ends up holding an
			// empty list.
			if (searchField.SearchFieldLinks == null)
			{
				searchField.SearchFieldLinks = new List<SearchFieldLink>();
			}

			var SearchFieldLinksToDelete = oldSearchFieldLinks.Except(searchField.SearchFieldLinks, new SearchFieldLink_Id_Comparer()).ToList();
			var searchFieldLinkAccess = new SearchFieldLinks(connectionString, currentUser);

			foreach (var link in SearchFieldLinksToDelete)
			{
				// These deletes run inside the scope opened by Update, so they commit or roll back
				// together with the field row.
				searchFieldLinkAccess.WithoutTransaction_Delete(link, correlationId);
			}
		}

		private void InsertOrUpdateSearchFieldLinksInSearchField(
			SearchField searchField, 
			List<SearchFieldLink> oldSearchFieldLinks, 
			Guid correlationId)
		{
			if (searchField.SearchFieldLinks == null || searchField.SearchFieldLinks.Count == 0)
			{
				//// do nothing
				return;
			}

			if (oldSearchFieldLinks == null)
			{
				oldSearchFieldLinks = new List<SearchFieldLink>();
			}

			var searchFieldLinkAccess = new SearchFieldLinks(connectionString, currentUser);
			var id_comparer = new SearchFieldLink_Id_Comparer();
			var data_comparer = new SearchFieldLink_Data_Comparer();

			foreach (SearchFieldLink searchFieldLink in searchField.SearchFieldLinks)
			{
				// Each incoming link is matched by id against the stored ones. For example, stored
				// links {5,6} and incoming {6,7} make link 7 an insert and link 6 an update
				// candidate.
				var oldSearchFieldLink = oldSearchFieldLinks.SingleOrDefault(sfl => id_comparer.Equals(sfl, searchFieldLink));

				if(oldSearchFieldLink == null)
				{
					// New links receive the parent's id before they are inserted, because the
					// incoming link may not carry it yet.
					searchFieldLink.SearchFieldId = searchField.SearchFieldId.Value;
					searchFieldLinkAccess.WithoutTransaction_Insert(searchFieldLink, correlationId);
				}
				else
				{
					// A matched link is written only when the data comparer finds a difference, so
					// unchanged links cause no update.
					if (!data_comparer.Equals(oldSearchFieldLink, searchFieldLink))
					{
						searchFieldLink.SearchFieldId = searchField.SearchFieldId.Value;
						searchFieldLinkAccess.WithoutTransaction_Update(searchFieldLink, correlationId);
					}
				}
			}
		}

		#endregion Update

		#region Select

		/// <summary>
		/// With error set to true, any call to this method fails at compile time, which points
		/// callers at SelectById.
		/// </summary>
		[Obsolete("Use SelectById", true)]
		public SearchField SelectByKey(int searchFieldId)
		{
			return SelectById(searchFieldId);
		}

		public SearchField SelectById(int searchFieldId)
		{
			var p = new DynamicParameters();
			p.Add("@searchFieldId", searchFieldId);

			// FirstOrDefault returns null when no field has this id.
			return Query(p, "cnfg_SearchFields_SelectByKey").FirstOrDefault();
		}

		public SearchField SelectByName(string name)
		{
			var p = new DynamicParameters();
			p.Add("@name", name);

			return Query(p, "cnfg_SearchFields_SelectByName").FirstOrDefault();
		}

		protected virtual IEnumerable<SearchField> Query(DynamicParameters p, string procedureName)
		{
			SearchField current = null;
			SearchFieldExpression currentSearchFieldExpression = null;

			var searchFields = new List<SearchField>();

			using (SqlConnection connection = GetSqlConnection())
			{
				// Dapper splits each row into seven objects at the splitOn columns, in the listed
				// order. The lambda stitches them into the searchFields list, and the sequence
				// Dapper returns is ignored.
				connection.Query<SearchField, SearchFieldExpression, SearchFieldExpressionType, SearchFieldExpressionTypeAssembly, SearchFieldDataType, MathematicalOperator, CYNOVIK.Libraries.Model.Config.MessageType, SearchField>(
					procedureName,
					(sf, sfe, sfet, sfeta, sfdt, mo, mt) =>
					{
						// A field is started on the first row or when its id has not been seen
						// yet. Since later rows attach to current, the rows for one field must
						// arrive together. For example, rows A, B, A would attach the third row's
						// children to B.
						if (current == null || searchFields.All(t => t.SearchFieldId != sf.SearchFieldId))
						{
							sf.SearchFieldExpressions = new System.Collections.ObjectModel.Collection<SearchFieldExpression>();
							sf.MathematicalOperators = new System.Collections.ObjectModel.Collection<MathematicalOperator>();

							searchFields.Add(sf);
							sf.SearchFieldDataType = sfdt;
							current = sf;
						}

						// expression
						if (sfe != null && !current.SearchFieldExpressions.Any(c => c.SearchFieldExpressionId == sfe.SearchFieldExpressionId))
						{
							// Joins repeat each expression once per operator or message type row,
							// so an expression is added only the first time its id appears. It is
							// then given its parent id and a fresh message type list.
							current.SearchFieldExpressions.Add(sfe);
							sfe.SearchFieldId = current.SearchFieldId.Value;
							sfe.MessageTypes = new List<CYNOVIK.Libraries.Model.Config.MessageType>();
							currentSearchFieldExpression = sfe;
						}

						// expression type
						if (sfet != null)
						{
							// On repeated rows sfe is a discarded duplicate instance, so assigning
							// its type only matters on the row that first added it.
							sfe.SearchFieldExpressionType = sfet;
						}

						// expression type assembly
						if (sfeta != null)
						{
							sfet.Assembly = sfeta;
						}

						// mathematical operator
						if (mo != null && !current.MathematicalOperators.Any(c => c.MathematicalOperatorId == mo.MathematicalOperatorId))
						{
							// Operators are deduplicated per field by id, because they repeat
							// across the expression rows.
							current.MathematicalOperators.Add(mo);
						}

						// message type
						if (currentSearchFieldExpression != null && mt != null && !currentSearchFieldExpression.MessageTypes.Any(sfemt => sfemt.MessageTypeId == mt.MessageTypeId))
						{
							// Message types attach to the most recently added expression, which
							// relies on each expression's rows being contiguous too. Duplicates by
							// id are skipped.
							currentSearchFieldExpression.MessageTypes.Add(mt);
						}


						return current;
					},
					p,
					commandType: CommandType.StoredProcedure,
					splitOn: "SearchFieldExpressionId,SearchFieldExpressionTypeId,PluginGuid,SearchFieldDataTypeId,MathematicalOperatorId,MessageTypeId"
				);

			}

			// Holds each distinct field once, in the order it first appeared in the result set.
			return searchFields;
		}

		#endregion Select
	}
}
